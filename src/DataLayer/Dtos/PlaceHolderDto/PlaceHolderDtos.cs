/*
 * Bodies for creating a placeholder by name and for renaming one given by its id.
 */
namespace DataLayer.Dtos.PlaceHolderDto
{
    public class CreatePlaceHolderDto
    {
        public string Name { get; set; }
    }

    public class UpdatePlaceHolderDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
