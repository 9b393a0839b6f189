using DataLayer.Utils.ObjectStorage;

namespace BusinessLayer.Services.ReportService
{
    public abstract class ReportFileGenerator
    {
        private readonly IObjectStorageService _objectStorageService;
        private readonly IConfiguration _configuration;

        protected ReportFileGenerator(IObjectStorageService objectStorageService, IConfiguration configuration)
        {
            _objectStorageService = objectStorageService;
            _configuration = configuration;
        }

        // Stores the file in a folder of its own ("/" of the dates in its name become "-") and answers a URL
        // signed for the longest time allowed (7 days).
        protected async Task<string> Store(string folder, string fileName, byte[] content, string contentType)
        {
            var key = $"{_configuration["DashboardReportsPath"]}{folder}{Guid.NewGuid():N}/{fileName.Replace('/', '-')}";
            await _objectStorageService.CreateObject(key, content, contentType);
            return await _objectStorageService.GetObject(key, 7 * 24 * 60);
        }
    }
}
