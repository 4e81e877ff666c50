using Serialization2;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Messaging.Errors;

namespace Messaging.KeyedText
{
    internal partial class DataPacket : MessageBody
    {
        private string account;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetKey()
        {
            return this.account;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetKey(string a)
        {
            this.account = a;
        }
        
        private string password;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetValue()
        {
            return this.password;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValue(string a)
        {
            this.password = a;
        }
        
        private int socketId;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetId()
        {
            return this.socketId;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetId(int a)
        {
            this.socketId = a;
        }
        
        public int BodyTotalLength 
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                byte[] accountBytes = Encoding.UTF8.GetBytes(this.account);
                byte[] pwBytes = Encoding.UTF8.GetBytes(this.password);                
                // Three 4-byte fields (socket id, password length, account length) plus the UTF-8
                // bytes of both strings. For example, account "ab" and password "xyz" give 12 + 2
                // + 3 = 17. Both strings must be non-null, since Encoding.UTF8.GetBytes throws on
                // null.
                int totalLength = 4 + 4 + 4 + accountBytes.Length + pwBytes.Length;
                return totalLength;
            }
        }

        /// <summary>
        /// Wire order is socket id, password length, password bytes, account length, account bytes.
        /// Integers use BitConverter, so they are in the host's byte order. The buffer must hold
        /// BodyTotalLength bytes from offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToStream(byte[] buffer, int offset)
        {
            byte[] socketBytes = BitConverter.GetBytes(this.socketId);
            byte[] pwBytes = Encoding.UTF8.GetBytes(password);
            byte[] pwLen = BitConverter.GetBytes(pwBytes.Length);
            byte[] accountBytes = Encoding.UTF8.GetBytes(account);
            byte[] accountLen = BitConverter.GetBytes(accountBytes.Length);                      

            //1.Write Socket Id
            Buffer.BlockCopy(socketBytes, 0, buffer, offset, 4);
            //2.Write len of pw
            Buffer.BlockCopy(pwLen, 0, buffer, offset + 4, 4);
            //3.Write pw
            Buffer.BlockCopy(pwBytes, 0, buffer, offset + 8, pwBytes.Length);
            //4.Write len of account
            Buffer.BlockCopy(accountLen, 0, buffer, offset + 8 + pwBytes.Length, 4);
            //5.Write account
            Buffer.BlockCopy(accountBytes, 0, buffer, offset + 12 + pwBytes.Length, accountBytes.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DataPacket Deserialize(byte[] buffer, int offset, int bodyLength)
        {
            // Twelve bytes is the smallest valid body: the three length and id fields with two
            // empty strings.
            if (buffer == null || offset < 0 || bodyLength < 12 || bodyLength > buffer.Length - offset)
            {
                throw new ProtocolViolationException("Invalid body length.");
            }
            int socketId = BitConverter.ToInt32(buffer, offset);
            int pwLen = BitConverter.ToInt32(buffer, offset + 4);
            // The password may use at most bodyLength - 12 bytes, which keeps the account length
            // prefix after it inside the body.
            if (pwLen < 0 || pwLen > bodyLength - 12)
            {
                throw new ProtocolViolationException("Invalid field length.");
            }
            string pw = Encoding.UTF8.GetString(buffer, offset + 8, pwLen);
            int accountLen = BitConverter.ToInt32(buffer, offset + 8 + pwLen);
            // The account may only use what is left after the fixed 12 bytes and the password.
            if (accountLen < 0 || accountLen > bodyLength - 12 - pwLen)
            {
                throw new ProtocolViolationException("Invalid field length.");
            }
            string account = Encoding.UTF8.GetString(buffer, offset + 8 + pwLen + 4, accountLen);
            // The constructor takes account, password, id, which is not the order they appear on
            // the wire.
            DataPacket re = new DataPacket(account, pw, socketId);
            return re;
        }
    }
}
