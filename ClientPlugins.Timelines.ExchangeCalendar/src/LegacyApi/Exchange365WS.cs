using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    /// <summary>
    /// The part of the Exchange Web Services (EWS) SOAP contract that ExchangeCalendarService
    /// uses: FindItem on a calendar view.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages)]
    [XmlSerializerFormat]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// ReplyAction "*" lets WCF accept the reply whatever action header it carries.
        /// SupportFaults also lets a SOAP fault come back as a typed fault.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public static class EwsNamespaces
    {
        /// <summary>
        /// These strings go on the wire as XML namespaces, so they must match the EWS schema
        /// exactly.
        /// </summary>
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// The headers this client leaves out (impersonation, security context, culture, server
    /// version, time zone) are taken as null and not sent.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        /// <summary>
        /// DateTimePrecision is a value type, so this header is always sent. Left unset, it goes
        /// out as Seconds, the enum's first member.
        /// </summary>
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        /// <summary>
        /// The first four parameters and timeZoneContext are accepted and dropped. Only the
        /// precision header and the FindItem body reach the message.
        /// </summary>
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture,
            object requestServerVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// The wire name is FindItemResponse, but the field cannot have that name because C#
        /// forbids a member named like its enclosing type.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    public enum DateTimePrecisionType { Seconds, Milliseconds }

    public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }

    public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }

    /// <summary>
    /// XmlSerializer writes enum member names as they are, so the lowercase name is the value sent.
    /// </summary>
    public enum DistinguishedFolderIdNameType { calendar }

    public enum ResponseClassType { Success, Warning, Error }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        /// <summary>
        /// The Order values fix the element sequence as ItemShape, then CalendarView, then
        /// ParentFolderIds. The attribute below is not part of that sequence.
        /// </summary>
        [XmlElement(Order = 0)]
        public ItemResponseShapeType ItemShape;

        [XmlElement("CalendarView", Order = 1)]
        public CalendarViewType Item;

        [XmlArray(Order = 2)]
        [XmlArrayItem("DistinguishedFolderId", Namespace = EwsNamespaces.Types)]
        public DistinguishedFolderIdType[] ParentFolderIds;

        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned;

        /// <summary>
        /// XmlSerializer writes MaxEntriesReturned only while this flag is true. Setting the count
        /// alone sends nothing.
        /// </summary>
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified;

        /// <summary>
        /// The DateTime's Kind decides the suffix written. Utc gives "Z", Local gives the machine
        /// offset, and Unspecified gives none.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate;

        [XmlAttribute]
        public DateTime EndDate;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are mapped. They arrive as
        /// FindItemResponseMessageType instances in this base-typed array, so readers must cast.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    [XmlInclude(typeof(FindItemResponseMessageType))]
    public class ResponseMessageType
    {
        public string MessageText;

        public string ResponseCode;

        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only an Items child is mapped. Any other root-folder content is skipped, which leaves
        /// Item null.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType), Namespace = EwsNamespaces.Types)]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        [XmlElement("CalendarItem")]
        public CalendarItemType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id;

        [XmlAttribute]
        public string ChangeKey;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType
    {
        public ItemIdType ItemId;

        public string Subject;

        /// <summary>
        /// This is written as a Categories element holding one String child per category.
        /// </summary>
        [XmlArrayItem("String")]
        public string[] Categories;

        public DateTime Start;

        public DateTime End;

        public bool IsAllDayEvent;

        public string Location;
    }
}
