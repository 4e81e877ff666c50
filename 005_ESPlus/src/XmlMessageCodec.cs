/*
 * Encodes messages as XML text. CreateResult2 builds a header and wraps the XML in an Envelope,
 * CreateInstance rebuilds the inner object from an Envelope's XML, and ParseMessage reads only the
 * header back. The XML has a Message root holding a MessageHead with UserID, MessageType,
 * MessageID and DestUserID, then an optional InnerObject. Converting that text to and from bytes
 * is handed to the converter from TextCodecProvider.
 */
using System;
using App.Messaging;

internal class XmlMessageCodec : MessageRouter, ITextEncoder, ConnectionInfo, IHostCallbacks
{
    private byte[] payload;

    /// <summary>
    /// The codec always reports a TCP connection mode.
    /// </summary>
    public override ConnectionMode GetSessionState()
    {
        return ConnectionMode.Tcp;
    }

    public override MessageModels.Message CreateResult2<T>(string sessionID, int messageType, T package, string destinationSessionID, int innerObjctType) 
    {
        MessageHeader r = new MessageHeader(sessionID, messageType, destinationSessionID, innerObjctType);       
        return new Envelope(r, this.SerializeMessageXml(r, ((object)package)), null);
    }

    private string SerializeMessageXml(MessageHeader header, object innerObject) 
    {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        
        System.Xml.XmlNode root;
        System.Xml.XmlNode headNode;
        System.Xml.XmlNode innerNode;
        doc.LoadXml("<Message/>");
        root = doc.ChildNodes[0];
        headNode = doc.CreateElement("MessageHead");
        ESBasic.Helpers.XmlHelper.SetPropertyValue(headNode, "UserID", header.UserID, ESBasic.Helpers.XmlPropertyPosition.Node);
        ESBasic.Helpers.XmlHelper.SetPropertyValue(headNode, "MessageType", header.MessageType.ToString(), ESBasic.Helpers.XmlPropertyPosition.Node);
        ESBasic.Helpers.XmlHelper.SetPropertyValue(headNode, "MessageID", header.MessageID.ToString(), ESBasic.Helpers.XmlPropertyPosition.Node);
        ESBasic.Helpers.XmlHelper.SetPropertyValue(headNode, "DestUserID", header.DestUserID, ESBasic.Helpers.XmlPropertyPosition.Node);
        root.AppendChild(headNode);
        // A null package leaves out the InnerObject element, which CreateInstance then reads back
        // as default(T).
        if (innerObject != null)
        {
            innerNode = doc.CreateElement("InnerObject");
            ESBasic.Helpers.XmlHelper.FillObjectNode(innerNode, innerObject);
            root.AppendChild(innerNode);
        }
        string tt = root.OuterXml;
        return tt;
    }

    public override T CreateInstance<T>(MessageModels.Message message)
    {
        // The message must be an Envelope, or the cast throws InvalidCastException.
        string xml = ((Envelope)message).GetContent();
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        doc.LoadXml(xml);
        System.Xml.XmlNode root = doc.ChildNodes[0];
        System.Xml.XmlNode innerNode = ESBasic.Helpers.XmlHelper.GetChildNode(root, "InnerObject");
        if (innerNode == null)
        {
            return default(T);
        }

        // Activator.CreateInstance needs a public parameterless constructor on T; ConfigObject
        // then fills the new object from the InnerObject node.
        T instance = (T)Activator.CreateInstance(typeof(T));
        ESBasic.Helpers.XmlHelper.ConfigObject(innerNode, instance);
        return instance;
    }

    public byte[] Payload()
    {
        return this.payload;
    }

    public virtual IMessageHeader ParseMessage(string xml)
    {
        // Any failure, such as malformed XML, a missing MessageHead or a non-numeric MessageType
        // or MessageID, is caught and returns null instead of throwing.
        try
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);

            System.Xml.XmlNode root = doc.ChildNodes[0];
            System.Xml.XmlNode headNode = ESBasic.Helpers.XmlHelper.GetChildNode(root, "MessageHead");
            MessageHeader header = new MessageHeader();
            header.UserID = ESBasic.Helpers.XmlHelper.GetPropertyValue(headNode, "UserID");
            // MessageType and MessageID are parsed as decimal integers, matching the ToString
            // output that SerializeMessageXml writes.
            header.MessageType = int.Parse(ESBasic.Helpers.XmlHelper.GetPropertyValue(headNode, "MessageType"));
            header.MessageID = int.Parse(ESBasic.Helpers.XmlHelper.GetPropertyValue(headNode, "MessageID"));
            header.DestUserID = ESBasic.Helpers.XmlHelper.GetPropertyValue(headNode, "DestUserID");

            return header;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every text is accepted.
    /// </summary>
    public bool IsValid(string text)
    {
        return true;
    }

    public string DecodeText(byte[] buffer, int offset, int count)
    {
        return TextCodecProvider.GetRapidConverter().DecodeText(buffer, offset, count);
    }

    public byte[] EncodeText(string text)
    {
        return TextCodecProvider.GetRapidConverter().EncodeText(text);
    }
}
