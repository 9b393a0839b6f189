/*
 * Request bodies for editing a case's data: which of its passengers qualify, its case type, and
 * adding, changing or removing a passenger. Passengers are addressed by their own id; only
 * AddNewPassengerDto names the case, because the passenger does not exist yet.
 */
namespace DataLayer.Dtos.FileDto
{
    // The passengers of the case that qualify; the others of the case do not.
    public class UpdateQualificationDto
    {
        /// <summary>
        /// Starts as an empty list, so a body without this field names no qualified passenger
        /// rather than leaving the list null.
        /// </summary>
        public List<Guid> QualifiedPassengerIds { get; set; } = new();
    }

    public class UpdateCaseTypeDto
    {
        public Guid CaseTypeId { get; set; }
    }

    public class UpdatePassengerDto
    {
        public Guid PassengerId { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
    }

    public class AddNewPassengerDto
    {
        public Guid CaseId { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
    }

    public class RemovePassengerDto
    {
        public Guid PassengerId { get; set; }
    }
}
