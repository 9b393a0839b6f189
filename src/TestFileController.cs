/*
 * Offers test endpoints for the object storage, Stripe and email services, limited to the
 * organization and staff roles except where an action allows anonymous calls. Each action forwards
 * to one injected service and returns its result, while the constructor also builds its own S3
 * client from the key fields and an S3-compatible endpoint.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Stripe;
using DataLayer.Contracts;
using DataLayer.Dtos.TestFileDto;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Models.Stripe;
using EzPrms.Models.PrmsPrmsDbContext;
using DataLayer.EmailConfigurations;
using Microsoft.Extensions.Configuration;
using DataLayer.EmailTemplatesHTML;

namespace EzPrms.Controllers
{
    [Authorize(Roles = "organization,staff")]
    [ApiController]
    [Route("/api")]
    public class TestFileController : ControllerBase
    {
        private readonly AmazonS3Config _config;
        private readonly AmazonS3Client _client;
        private readonly PrmsDbContext _dbContext;
        private readonly IEmailServices _emailServices;
        private readonly IConfiguration _configurations;
        private readonly IStripeAppService _stripeService;
        private readonly IObjectStorageService _objectStorageService;
        private readonly string _bucketName = "ez-prms-bucket";
        private readonly string _accessKey = "YOUR_ACCESS_KEY";
        private readonly string _secretKey = "YOUR_SECRET_KEY";

        public TestFileController(IObjectStorageService objectStorageService,
                    PrmsDbContext context,
                    IStripeAppService stripeService,
                    IEmailServices emailServices,
                    IConfiguration configurations)
        {
            _objectStorageService = objectStorageService;
            // Path-style addressing puts the bucket name in the URL path instead of the host name,
            // and disabling host prefix injection keeps the SDK from adding prefixes to that host.
            _config = new AmazonS3Config
            {
                ServiceURL = "https://eu2.contabostorage.com",
                DisableHostPrefixInjection = true,
                ForcePathStyle = true,
            };

            _client = new AmazonS3Client(_accessKey, _secretKey, _config);
            _dbContext = context;
            _stripeService = stripeService;
            _emailServices = emailServices;
            _configurations = configurations;
        }

        /// <summary>
        /// A template starting with "/" ignores the controller's "/api" prefix, so this action
        /// answers at /test-files, not /api/test-files.
        /// </summary>
        [HttpPost("/test-files")]
        public async Task<IActionResult> PostBuckets([FromForm] TestFileDto testFileDto)
        {
            // The result is dynamic, so StatusCode is looked up at run time and has to exist on
            // whatever object the service returns.
            dynamic response = await _objectStorageService.CreateObject(testFileDto.FileName, testFileDto.File, "", false);
            return StatusCode(response.StatusCode, response);
        }

         /// <summary>
         /// A relative template combines with the prefix, giving /api/create-customer; the status
         /// is 200 whatever the service returns.
         /// </summary>
         [HttpPost("create-customer")]
        public async Task<ActionResult<StripeCustomer>> AddStripeCustomer([FromBody] AddStripeCustomer customer, CancellationToken cancellationToken)
        {
            var created = await _stripeService.AddStripeCustomerAsync(customer, cancellationToken);
            return StatusCode(200, created);
        }
        
        /// <summary>
        /// The CancellationToken is bound to the request's abort signal, so a client that drops the
        /// connection can cancel the Stripe call.
        /// </summary>
        [HttpPost("payment/add")]
        public async Task<ActionResult<StripePayment>> AddStripePayment([FromBody] AddStripePayment payment, CancellationToken ct)
        {
            var result = await _stripeService.AddStripePaymentAsync(payment, ct);
            return StatusCode(200, result);
        }

        /// <summary>
        /// AllowAnonymous overrides the class-level roles here, so each GET to /api/sendEmail sends
        /// a real email without any sign-in.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("sendEmail")]
        public async Task<object> sendEmail()
        {
            
            var templateData = PaymentSuccessTemplate.GetTemplate();
            await _emailServices.SendEmailAsync("test.user@mail.example", "Test", templateData);

            return "Email sent successfull";
        }

        /// <summary>
        /// A fixed anonymous reply at /api/test, which can confirm that the service responds
        /// without credentials.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("test")]
        public string Test()
        {
            return "Hello, PRMS";
        }
    }
}
