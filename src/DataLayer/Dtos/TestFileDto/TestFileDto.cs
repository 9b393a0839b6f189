/*
 * Multipart body pairing an uploaded file with a chosen file name.
 */
namespace DataLayer.Dtos.TestFileDto
{
    public class TestFileDto
    {
        public string FileName { get; set; }
        public IFormFile File { get; set; }
    }
}
