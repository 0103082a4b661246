// A replacement for GeneradorCybersource's reply types, written from the callers.
// The stand-in gateway in Generador.SendAsXML fills them through XmlSerializer.

using System.Xml.Serialization;

namespace GeneradorCybersource
{
    /// <summary>
    /// The SOAP envelope of a gateway reply.
    /// </summary>
    [XmlRoot("Envelope", Namespace = Generador.SoapNamespace)]
    public class Envelope
    {
        [XmlElement("Body", Namespace = Generador.SoapNamespace)]
        public Body Body { get; set; }
    }

    /// <summary>
    /// The SOAP body of a gateway reply.
    /// </summary>
    public class Body
    {
        [XmlElement("replyMessage", Namespace = Generador.TransactionNamespace)]
        public ReplyMessage ReplyMessage { get; set; }
    }

    /// <summary>
    /// The gateway's answer to one request.
    /// </summary>
    public class ReplyMessage
    {
        [XmlElement("merchantReferenceCode", Namespace = Generador.TransactionNamespace)]
        public string MerchantReferenceCode { get; set; }

        [XmlElement("requestID", Namespace = Generador.TransactionNamespace)]
        public string RequestID { get; set; }

        /// <summary>
        /// ACCEPT, REJECT or ERROR.
        /// </summary>
        [XmlElement("decision", Namespace = Generador.TransactionNamespace)]
        public string Decision { get; set; }

        [XmlElement("reasonCode", Namespace = Generador.TransactionNamespace)]
        public int ReasonCode { get; set; }

        [XmlElement("ccAuthReply", Namespace = Generador.TransactionNamespace)]
        public CcAuthReply CcAuthReply { get; set; }
    }

    /// <summary>
    /// The card authorization part of a reply.
    /// </summary>
    public class CcAuthReply
    {
        [XmlElement("aprobada", Namespace = Generador.TransactionNamespace)]
        public bool Aprobada { get; set; }

        [XmlElement("reasonCode", Namespace = Generador.TransactionNamespace)]
        public int ReasonCode { get; set; }

        [XmlElement("amount", Namespace = Generador.TransactionNamespace)]
        public string Amount { get; set; }

        [XmlElement("authorizationCode", Namespace = Generador.TransactionNamespace)]
        public string AuthorizationCode { get; set; }
    }
}
