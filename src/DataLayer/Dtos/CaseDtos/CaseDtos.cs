/*
 * Input for a case entered by hand. It holds the report it belongs to, case fields that may be
 * missing, and its passengers. The passenger list starts empty, so a request may send none.
 */
namespace DataLayer.Dtos.CaseDtos
{
    public class AddMannualCaseDto
    {
        public Guid ReportId { get; set; }
        public string CaseNo { get; set; }
        public string ClientName { get; set; }
        public DateTime? AccidentDate { get; set; }
        public Guid? CaseTypeId { get; set; }
        public List<PassengerDto> Passengers { get; set; } = new();
    }

    public class PassengerDto
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
    }
}
