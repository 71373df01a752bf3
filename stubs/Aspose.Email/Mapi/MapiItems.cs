// Stand-in for Aspose.Email (paid library, not available here): calendar and contact items.
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Mapi
{
    public sealed class MapiRecipient
    {
        internal MapiRecipient(MapiPropertyCollection properties)
        {
            DisplayName = properties.GetString(0x3001);
            EmailAddress = properties.GetString(0x39FE) ?? properties.GetString(0x3003);
        }

        public string? DisplayName { get; }
        public string? EmailAddress { get; }
    }

    public sealed class MapiElectronicAddress
    {
        internal MapiElectronicAddress(string? displayName, string? emailAddress)
        {
            DisplayName = displayName;
            EmailAddress = emailAddress;
        }

        public string? EmailAddress { get; }
        public string? DisplayName { get; }
    }

    public sealed class MapiCalendarAttendees
    {
        internal MapiCalendarAttendees(IEnumerable<MapiRecipient> recipients)
        {
            AppointmentRecipients = recipients.ToList();
        }

        /// <summary>
        /// In this stub this is a plain list, built anew each time Attendees is read and exposed
        /// only as IEnumerable; in Aspose.Email this property is a MapiRecipientCollection.
        /// </summary>
        public IEnumerable<MapiRecipient> AppointmentRecipients { get; }
    }

    /// <summary>An appointment (IPM.Appointment): its PSETID_Appointment named properties and recipients.</summary>
    public sealed class MapiCalendar : IMapiMessageItem
    {
        private const int RecipientOrganizer = 0x0002;

        internal MapiCalendar(MapiMessage message)
        {
            Message = message;
        }

        internal MapiMessage Message { get; }

        public DateTime StartDate => Message.GetNamed(NamedProperty.Appointment, 0x820D)?.GetDateTime() ?? DateTime.MinValue;
        public DateTime EndDate => Message.GetNamed(NamedProperty.Appointment, 0x820E)?.GetDateTime() ?? DateTime.MinValue;
        public string? Location => Message.GetNamed(NamedProperty.Appointment, 0x8208)?.GetString();
        public string? Body => Message.Body;
        public string? BodyHtml => Message.BodyHtml;

        /// <summary>The recipient flagged as organizer (PidTagRecipientFlags), else the sender.</summary>
        public MapiElectronicAddress Organizer
        {
            get
            {
                var organizer = Message.Recipients.FirstOrDefault(IsOrganizer);
                if (organizer != null)
                {
                    var recipient = new MapiRecipient(organizer);
                    return new MapiElectronicAddress(recipient.DisplayName, recipient.EmailAddress);
                }

                return new MapiElectronicAddress(
                    Message.SenderName ?? Message.Properties.GetString(0x0042),
                    Message.SenderSmtpAddress ?? Message.SenderEmailAddress ?? Message.Properties.GetString(0x0065));
            }
        }

        public MapiCalendarAttendees Attendees =>
            new MapiCalendarAttendees(Message.Recipients.Where(r => !IsOrganizer(r)).Select(r => new MapiRecipient(r)));

        private static bool IsOrganizer(MapiPropertyCollection recipient)
        {
            return ((recipient.GetInt32(0x5FFD) ?? 0) & RecipientOrganizer) != 0;
        }
    }

    public sealed class MapiContactElectronicAddress
    {
        internal MapiContactElectronicAddress(string? emailAddress)
        {
            EmailAddress = emailAddress;
        }

        public string? EmailAddress { get; }
    }

    public sealed class MapiContactElectronicAddressPropertySet
    {
        internal MapiContactElectronicAddressPropertySet(MapiMessage message)
        {
            Email1 = Address(message, 0x8083);
            Email2 = Address(message, 0x8093);
            Email3 = Address(message, 0x80A3);
        }

        public MapiContactElectronicAddress? Email1 { get; }
        public MapiContactElectronicAddress? Email2 { get; }
        public MapiContactElectronicAddress? Email3 { get; }

        // PSETID_Address dispidEmailNEmailAddress; null when the contact has no such address.
        private static MapiContactElectronicAddress? Address(MapiMessage message, uint lid)
        {
            var value = message.GetNamed(NamedProperty.Address, lid)?.GetString();
            return string.IsNullOrEmpty(value) ? null : new MapiContactElectronicAddress(value);
        }
    }

    /// <summary>A contact (IPM.Contact, or a distribution list IPM.DistList).</summary>
    public sealed class MapiContact : IMapiMessageItem
    {
        internal MapiContact(MapiMessage message)
        {
            Message = message;
        }

        internal MapiMessage Message { get; }

        public MapiContactElectronicAddressPropertySet ElectronicAddresses => new MapiContactElectronicAddressPropertySet(Message);
    }
}
