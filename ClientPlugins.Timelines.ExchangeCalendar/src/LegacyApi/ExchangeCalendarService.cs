/*
 * Queries an Exchange Web Services endpoint for calendar items in a date range, using Basic
 * credentials over a transport-secured SOAP binding. GetCalendarItems builds the client and a
 * calendar view capped at 100 entries, hands both to Find, and then closes or aborts the channel.
 * Find wraps the view in a FindItem request on the calendar folder, checks the first response
 * message and casts the returned items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Exchange365WS;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username,
            string password,
            DateTime from, DateTime to)
        {
            // The address comes from the EXCHANGE_EWS_URL environment variable; a built-in
            // fallback address is used only when the variable is unset.
            var endpoint = new Uri(Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://ews-host.example/exchange.asmx");
            var binding = new BasicHttpBinding();
            // Transport mode requires HTTPS, and Basic authentication sends the user name and
            // password set on ClientCredentials below with each request.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var address = new EndpointAddress(endpoint);
            var client = new ExchangeServicePortTypeClient(binding, address);

            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;
            var calendar = new CalendarViewType
            {
                StartDate = from,
                EndDate = to
            };
            // Only the first 100 items in the range are requested; the Specified flag must be
            // true, or the serializer leaves MaxEntriesReturned out of the request.
            calendar.MaxEntriesReturned = 100;
            calendar.MaxEntriesReturnedSpecified = true;
            // The channel is closed after the call, or aborted once it has faulted.
            try
            {
                return Find(client, calendar);
            }
            finally
            {
                // Calling Close on a faulted channel throws, so a faulted client is aborted
                // instead.
                if (client.State == CommunicationState.Faulted)
                    client.Abort();
                else
                    client.Close();
            }
        }

        private static IEnumerable<CalendarItemType> Find(ExchangeServicePortTypeClient service,
            CalendarViewType calendar)
        {
            var request = new FindItemType();

            request.ParentFolderIds = new DistinguishedFolderIdType[]
            {
                new DistinguishedFolderIdType
                    { Id = DistinguishedFolderIdNameType.calendar }
            };

            // Shallow traversal searches only the calendar folder itself, and the CalendarView
            // placed in Item limits the results to items in the requested range.
            request.Traversal = ItemQueryTraversalType.Shallow;
            request.Item = calendar;

            // AllProperties asks the server to return the default full property set for each
            // calendar item.
            var calendarItemShape = new ItemResponseShapeType()
            {
                BaseShape = DefaultShapeNamesType.AllProperties
            };

            request.ItemShape = calendarItemShape;

            // Only the date-time precision and the request body are supplied; every other
            // constructor argument is passed as null.
            var findResponse = service.FindItem(new FindItemRequest(null, null, null, null,
                DateTimePrecisionType.Seconds, null, request));

            // The request names one folder, so only the first response message is examined.
            var responseMessage = findResponse.FindItemResponse1.ResponseMessages.Items[0];

            // Any non-success response class becomes an exception carrying the server's response
            // code and message text.
            if (responseMessage.ResponseClass != ResponseClassType.Success)
                throw new
                    Exception(string.Format(
                        "Error receiving mail items for the current timeline: {0}, {1}",
                        responseMessage.ResponseCode, responseMessage.MessageText));
            var foundItems =
                (findResponse.FindItemResponse1.ResponseMessages.Items[0] as
                    FindItemResponseMessageType)?.RootFolder.Item as ArrayOfRealItemsType;
            // An empty result gives the caller an empty sequence rather than null.
            if (foundItems.Items == null)
                return new CalendarItemType[0];
            // Cast throws InvalidCastException if any returned item is not a CalendarItemType.
            return foundItems.Items.Cast<CalendarItemType>();
        }
    }
}
