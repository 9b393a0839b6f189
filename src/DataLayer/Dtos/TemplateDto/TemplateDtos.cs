namespace DataLayer.Dtos.TemplateDto
{
    public class UpdateTemplateDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<CoordinateDto> Coordinates { get; set; } = new();
    }

    // A placed placeholder; an Id updates that coordinate, none adds one.
    public class CoordinateDto
    {
        public Guid? Id { get; set; }
        public Guid PlaceHolderId { get; set; }
        public int PageNo { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
    }
}
