namespace EzPrms.Models
{
    // An uploaded PDF owned by an organisation: templates and marketing library files.
    public interface IStoredFile
    {
        Guid Id { get; set; }
        Guid UserId { get; set; }
        string Name { get; set; }
        string FilePath { get; set; }
        DateTime CreatedAt { get; set; }
    }

    public interface ITemplate : IStoredFile
    {
        DateTime UpdatedAt { get; set; }
        List<TemplateCoordinate> Coordinates { get; set; }
    }
}
