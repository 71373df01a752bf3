// Stand-in for Aspose.Email (paid library, not available here): calendar and contact items.
namespace Aspose.Email.Mapi
{
    public sealed class MapiRecipient
    {
        public string DisplayName => throw new NotSupportedException();
        public string EmailAddress => throw new NotSupportedException();
    }

    public sealed class MapiElectronicAddress
    {
        public string EmailAddress => throw new NotSupportedException();
        public string DisplayName => throw new NotSupportedException();
    }

    public sealed class MapiCalendarAttendees
    {
        public IEnumerable<MapiRecipient> AppointmentRecipients => throw new NotSupportedException();
    }

    public sealed class MapiCalendar : IMapiMessageItem
    {
        public DateTime StartDate => throw new NotSupportedException();
        public DateTime EndDate => throw new NotSupportedException();
        public string Location => throw new NotSupportedException();
        public MapiElectronicAddress Organizer => throw new NotSupportedException();
        public MapiCalendarAttendees Attendees => throw new NotSupportedException();
        public string Body => throw new NotSupportedException();
        public string BodyHtml => throw new NotSupportedException();
    }

    public sealed class MapiContactElectronicAddress
    {
        public string EmailAddress => throw new NotSupportedException();
    }

    public sealed class MapiContactElectronicAddressPropertySet
    {
        public MapiContactElectronicAddress Email1 => throw new NotSupportedException();
        public MapiContactElectronicAddress Email2 => throw new NotSupportedException();
        public MapiContactElectronicAddress Email3 => throw new NotSupportedException();
    }

    public sealed class MapiContact : IMapiMessageItem
    {
        public MapiContactElectronicAddressPropertySet ElectronicAddresses => throw new NotSupportedException();
    }
}
