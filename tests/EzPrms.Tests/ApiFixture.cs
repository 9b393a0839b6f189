using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DataLayer.Utils.TokenClaims;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace EzPrms.Tests
{
    // The real program on its own database, dropped and created once per run; the stand-ins from stubs/start.sh.
    public class ApiFixture : WebApplicationFactory<Program>
    {
        public const string Password = "Secret#123";

        public ApiFixture()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            var database = Environment.GetEnvironmentVariable("TEST_DATABASE") ?? "ezprms_test";
            using (var connection = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Password=postgres;Database=postgres"))
            {
                connection.Open();
                new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", connection).ExecuteNonQuery();
            }
            Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", $"Host=127.0.0.1;Username=postgres;Password=postgres;Database={database}");
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseContentRoot(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src")));
        }

        public T Use<T>(Func<IServiceProvider, T> action)
        {
            using var scope = Services.CreateScope();
            return action(scope.ServiceProvider);
        }

        public PrmsDbContext Db() => Services.CreateScope().ServiceProvider.GetRequiredService<PrmsDbContext>();

        // Adds an active, verified user of the given system role and answers it with a client carrying its token.
        public (User user, HttpClient client) AddUser(string role, Guid? createdBy = null, string email = null)
        {
            var db = Db();
            var user = new User
            {
                FirstName = "Test", LastName = role, Email = email ?? $"{role}.{Guid.NewGuid():N}@mail.example", Phone = "5550100",
                Status = UserStatuses.Active, IsVerified = true, CreatedBy = createdBy,
                userRole = db.UserRoles.Single(x => x.Name == role)
            };
            if (role.EndsWith("staff"))
            {
                // Staff get a role that grants every app service of their side.
                user.Role = new Role
                {
                    Name = "All", CreatedBy = createdBy ?? Guid.Empty,
                    Permissions = db.AppServices.Where(x => x.IsAdmin == (role == "adminstaff")).Select(x => new Permission { AppServiceId = x.Id }).ToList()
                };
            }
            user.Password = new PasswordHasher<User>().HashPassword(user, Password);
            db.Users.Add(user);
            db.SaveChanges();
            var client = CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Use(s => s.GetRequiredService<IJwtToken>().GenerateToken(user)));
            return (user, client);
        }

        // A delete confirmed by the caller's password in the request body.
        public static Task<HttpResponseMessage> Delete(HttpClient client, string url, string password = Password) =>
            client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, url) { Content = JsonContent.Create(password) });

        // The mails maildev received for an address, newest first.
        public static async Task<List<JsonNode>> Mails(string address)
        {
            var all = JsonNode.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:1080/api/email"))!.AsArray();
            return all.Where(x => x!["to"]!.AsArray().Any(t => (string)t!["address"] == address)).Reverse().ToList()!;
        }
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
