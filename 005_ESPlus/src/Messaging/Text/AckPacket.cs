using Serialization2;
using System;
using System.Text;
using System.Runtime.CompilerServices;

namespace Messaging.Text
{
    internal partial class AckPacket : MessageBody
    {
        private string notification;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetText()
        {
            return this.notification;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string a)
        {
            this.notification = a;
        }
        
        public int BodyTotalLength 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Null and empty text both encode as a zero-length body.
                if (string.IsNullOrEmpty(this.notification))
                {
                    return 0;
                }
                return Encoding.UTF8.GetBytes(this.notification).Length;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToStream(byte[] buffer, int offset)
        {
            if (!string.IsNullOrEmpty(this.notification))
            {
                Buffer.BlockCopy(Encoding.UTF8.GetBytes(this.notification), 0, buffer, offset, Encoding.UTF8.GetBytes(this.notification).Length);
            }   
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AckPacket Deserialize(byte[] buffer, int offset, int bodyLength)
        {
            // The text runs from offset for bodyLength bytes. An empty body decodes to "", so
            // a null text comes back as "" after a round trip.
            if (bodyLength <= 0)
            {
                return new AckPacket("");
            }

            string notification = Encoding.UTF8.GetString(buffer, offset, bodyLength);            
            AckPacket re = new AckPacket(notification);
            return re;
        }
    }
}
