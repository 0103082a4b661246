// A replacement for GeneradorCybersource's Generador, written from the callers.
// SendAsXML is a stand-in for the payment gateway: it contacts nothing and
// declines every charge unless a test's own call sets AprobarCargos.

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace GeneradorCybersource
{
    /// <summary>
    /// Builds a card charge request and hands it to the (stand-in) gateway.
    /// </summary>
    public class Generador
    {
        public const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        public const string TransactionNamespace = "urn:schemas-cybersource-com:transaction-data-1.0";

        public const string SecurityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        public Configuracion configuracion;

        public BillTo billTo;

        public Item item;

        public Card card;

        public Generador()
        {
            configuracion = new Configuracion();
            billTo = new BillTo();
            item = new Item();
            card = new Card();
        }

        /// <summary>
        /// False by default: every charge is declined. Only a test's own call sets it
        /// to true, to have the stand-in gateway approve charges; nothing else in the
        /// program sets it.
        /// </summary>
        public static bool AprobarCargos { get; set; }

        /// <summary>
        /// Builds the SOAP request XML of a charge from configuracion, billTo, item and card.
        /// </summary>
        public string GeneraCargo()
        {
            XNamespace soap = SoapNamespace;
            XNamespace wsse = SecurityNamespace;
            XNamespace tx = TransactionNamespace;

            XElement request = new XElement(tx + "requestMessage",
                new XElement(tx + "merchantID", configuracion.Username ?? string.Empty),
                new XElement(tx + "merchantReferenceCode", configuracion.ReferenceCode ?? string.Empty),
                new XElement(tx + "billTo",
                    new XElement(tx + "firstName", billTo.FirstName ?? string.Empty),
                    new XElement(tx + "lastName", billTo.LastName ?? string.Empty),
                    new XElement(tx + "street1", billTo.Street ?? string.Empty),
                    new XElement(tx + "city", billTo.City ?? string.Empty),
                    new XElement(tx + "state", billTo.State ?? string.Empty),
                    new XElement(tx + "postalCode", billTo.PostalCode ?? string.Empty),
                    new XElement(tx + "country", billTo.Country ?? string.Empty),
                    new XElement(tx + "email", billTo.Email ?? string.Empty)),
                new XElement(tx + "item",
                    new XAttribute("id", item.Id.ToString(CultureInfo.InvariantCulture)),
                    new XElement(tx + "unitPrice", item.Price.ToString("0.00", CultureInfo.InvariantCulture)),
                    new XElement(tx + "quantity", item.Quantity.ToString(CultureInfo.InvariantCulture))),
                new XElement(tx + "purchaseTotals",
                    new XElement(tx + "currency", configuracion.Currency ?? string.Empty),
                    new XElement(tx + "grandTotalAmount", configuracion.Amount ?? string.Empty)),
                new XElement(tx + "card",
                    new XElement(tx + "accountNumber", card.AccountNumber ?? string.Empty),
                    new XElement(tx + "expirationMonth", card.ExpirationMonth ?? string.Empty),
                    new XElement(tx + "expirationYear", card.ExpirationYear ?? string.Empty),
                    new XElement(tx + "cvNumber", card.CCVNumber.ToString(CultureInfo.InvariantCulture)),
                    new XElement(tx + "cardType", card.CardType ?? string.Empty)),
                new XElement(tx + "recurringSubscriptionInfo",
                    new XElement(tx + "frequency", configuracion.RecurringSubscriptionInfo ?? string.Empty)),
                new XElement(tx + "deviceFingerprintID", configuracion.FingerPrint ?? string.Empty),
                new XElement(tx + "ccAuthService", new XAttribute("run", "true")),
                new XElement(tx + "paySubscriptionCreateService",
                    new XAttribute("run", configuracion.PaySubscriptionCreateService ?? "false")));

            XElement envelope = new XElement(soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", SoapNamespace),
                new XElement(soap + "Header",
                    new XElement(wsse + "Security",
                        new XAttribute(XNamespace.Xmlns + "wsse", SecurityNamespace),
                        new XElement(wsse + "UsernameToken",
                            new XElement(wsse + "Username", configuracion.Username ?? string.Empty),
                            new XElement(wsse + "Password", configuracion.Password ?? string.Empty)))),
                new XElement(soap + "Body", request));

            return envelope.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Brand code of a card number (spaces ignored): "001" Visa, "002" Mastercard,
        /// "003" American Express, "004" Discover, "" otherwise.
        /// </summary>
        public static string getCardType(string number)
        {
            if (string.IsNullOrEmpty(number))
            {
                return string.Empty;
            }

            string digits = new string(number.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (digits.Length == 0 || !digits.All(char.IsDigit))
            {
                return string.Empty;
            }

            if (digits.StartsWith("4", StringComparison.Ordinal))
            {
                return "001";
            }

            int two = Prefix(digits, 2);
            int three = Prefix(digits, 3);
            int four = Prefix(digits, 4);

            if ((two >= 51 && two <= 55) || (four >= 2221 && four <= 2720))
            {
                return "002";
            }

            if (two == 34 || two == 37)
            {
                return "003";
            }

            if (four == 6011 || two == 65 || (three >= 644 && three <= 649))
            {
                return "004";
            }

            return string.Empty;
        }

        /// <summary>
        /// Stand-in for the payment gateway: contacts nothing (url and action are ignored).
        /// Reads merchantReferenceCode from the request in data and answers with a reply
        /// that declines the charge (reasonCode 203, AuthorizationCode "DECLINED"), or,
        /// only while AprobarCargos is true, approves it (reasonCode 100 and a generated
        /// authorization code). The reply XML is deserialized into T with XmlSerializer.
        /// </summary>
        public static T SendAsXML<T>(string url, string data, string action)
        {
            string referenceCode = ReadReferenceCode(data);
            bool approve = AprobarCargos;

            XNamespace soap = SoapNamespace;
            XNamespace tx = TransactionNamespace;

            string amount = ReadElement(data, "grandTotalAmount") ?? string.Empty;
            string authorizationCode = approve ? NewAuthorizationCode() : "DECLINED";
            int reasonCode = approve ? 100 : 203;

            XElement reply = new XElement(soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", SoapNamespace),
                new XElement(soap + "Body",
                    new XElement(tx + "replyMessage",
                        new XAttribute(XNamespace.Xmlns + "c", TransactionNamespace),
                        new XElement(tx + "merchantReferenceCode", referenceCode),
                        new XElement(tx + "requestID", Guid.NewGuid().ToString("N")),
                        new XElement(tx + "decision", approve ? "ACCEPT" : "REJECT"),
                        new XElement(tx + "reasonCode", reasonCode.ToString(CultureInfo.InvariantCulture)),
                        new XElement(tx + "ccAuthReply",
                            new XElement(tx + "aprobada", approve ? "true" : "false"),
                            new XElement(tx + "reasonCode", reasonCode.ToString(CultureInfo.InvariantCulture)),
                            new XElement(tx + "amount", amount),
                            new XElement(tx + "authorizationCode", authorizationCode)))));

            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader text = new StringReader(reply.ToString(SaveOptions.DisableFormatting)))
            {
                return (T)serializer.Deserialize(text);
            }
        }

        private static int Prefix(string digits, int length)
        {
            if (digits.Length < length)
            {
                return -1;
            }

            return int.Parse(digits.Substring(0, length), NumberStyles.None, CultureInfo.InvariantCulture);
        }

        private static string ReadReferenceCode(string data)
        {
            return ReadElement(data, "merchantReferenceCode") ?? string.Empty;
        }

        private static string ReadElement(string data, string localName)
        {
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }

            try
            {
                XDocument document = XDocument.Parse(data);
                XElement element = document.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);
                return element?.Value;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static string NewAuthorizationCode()
        {
            return RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", CultureInfo.InvariantCulture);
        }
    }
}
