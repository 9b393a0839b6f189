/*
 * Reads and writes files in an S3-compatible bucket through the AWS SDK and hands out time-limited
 * signed download links. A form upload is buffered and passed to the byte-array overload, which
 * stores the object and answers with its key. Callers keep that key so they can later read the
 * object or sign a link to it.
 */
using Amazon.S3;
using Amazon.S3.Model;

namespace DataLayer.Utils.ObjectStorage
{
    public interface IObjectStorageService
    {
        Task<ResponseType> CreateObject(string fileName, IFormFile file, string path, bool uniqueName);
        Task<ResponseType> CreateObject(string key, byte[] content, string contentType);
        /// <summary>
        /// Answers with a signed URL, not with the file's content.
        /// </summary>
        Task<string> GetObject(string key, int minutes);
        Task<byte[]> ReadObject(string key);
    }

    // S3-compatible object storage; the bucket, keys and service URL come from the ObjectStorage settings.
    public class ObjectStorageService : IObjectStorageService
    {
        private readonly AmazonS3Client _client;
        private readonly string _bucketName;

        public ObjectStorageService(IConfiguration configuration)
        {
            var section = configuration.GetSection("ObjectStorage");
            _bucketName = section["BucketName"];
            // Path-style addressing puts the bucket name in the URL path instead of the host name.
            // Requests are signed for the fixed authentication region whatever ServiceURL points
            // at.
            _client = new AmazonS3Client(section["AccessKey"], section["SecretKey"], new AmazonS3Config
            {
                ServiceURL = section["ServiceURL"],
                ForcePathStyle = true,
                DisableHostPrefixInjection = true,
                AuthenticationRegion = "us-east-1"
            });
        }

        // Stores the upload under path + file name (with a unique prefix when asked) and answers the key in Data.
        public async Task<ResponseType> CreateObject(string fileName, IFormFile file, string path, bool uniqueName)
        {
            // The whole upload is copied into memory before it is sent.
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            // No separator is added here, so path must end with one. With uniqueName, path
            // reports/ and name a.pdf give reports/{new guid}_a.pdf, so two uploads with the same
            // name do not overwrite each other.
            var key = path + (uniqueName ? Guid.NewGuid() + "_" : "") + fileName;
            return await CreateObject(key, stream.ToArray(), file.ContentType);
        }

        public async Task<ResponseType> CreateObject(string key, byte[] content, string contentType)
        {
            // With UseChunkEncoding false, the body is sent as a single signed payload rather than
            // in AWS chunked encoding.
            var response = await _client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = _bucketName,
                Key = key,
                InputStream = new MemoryStream(content),
                ContentType = contentType,
                UseChunkEncoding = false
            });
            // StatusCode copies the store's HTTP status, and Data holds the key that later reads
            // and links need.
            return new ResponseType { StatusCode = (int)response.HttpStatusCode, Title = "File uploaded successfully", Data = key };
        }

        public async Task<string> GetObject(string key, int minutes)
        {
            // The link expires the given number of minutes from now. Its scheme follows
            // ServiceURL, so an http endpoint produces http links.
            return await _client.GetPreSignedURLAsync(new GetPreSignedUrlRequest
            {
                BucketName = _bucketName,
                Key = key,
                Expires = DateTime.UtcNow.AddMinutes(minutes),
                Protocol = _client.Config.ServiceURL.StartsWith("https") ? Protocol.HTTPS : Protocol.HTTP
            });
        }

        public async Task<byte[]> ReadObject(string key)
        {
            // The response is disposed once its stream has been copied, and the whole object is
            // held in memory.
            using var response = await _client.GetObjectAsync(_bucketName, key);
            using var stream = new MemoryStream();
            await response.ResponseStream.CopyToAsync(stream);
            return stream.ToArray();
        }
    }
}
