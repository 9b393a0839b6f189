using EzPrms.Configurations;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace EzPrms.Models.PrmsPrmsDbContext
{
    public class PrmsDbContext : DbContext
    {
        public PrmsDbContext(DbContextOptions<PrmsDbContext> options) : base(options)
        {
        }

        public DbSet<UserRole> UserRoles { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<AppService> AppServices { get; set; }
        public DbSet<CaseType> CaseTypes { get; set; }
        public DbSet<Report> Reports { get; set; }
        public DbSet<Case> Cases { get; set; }
        public DbSet<Passenger> Passengers { get; set; }
        public DbSet<PlaceHolder> PlaceHolders { get; set; }
        public DbSet<PoliceTemplate> PoliceTemplates { get; set; }
        public DbSet<CoverTemplate> CoverTemplates { get; set; }
        public DbSet<TemplateCoordinate> TemplateCoordinates { get; set; }
        public DbSet<MarketingLibrary> MarketingLibraries { get; set; }
        public DbSet<FinalizedDocument> FinalizedDocuments { get; set; }
        public DbSet<Package> Packages { get; set; }
        public DbSet<Payment> Payments { get; set; }
        public DbSet<StripeSetting> StripeSettings { get; set; }
        public DbSet<PrinterPreference> PrinterPreferences { get; set; }
        public DbSet<DashboardReport> DashboardReports { get; set; }

        // Creates the schema when missing and adds the seed rows that are not there yet.
        public void Seed(IConfiguration configuration)
        {
            Database.EnsureCreated();
            foreach (var name in new[] { "admin", "adminstaff", "organization", "staff" })
            {
                if (!UserRoles.Any(x => x.Name == name)) UserRoles.Add(new UserRole { Name = name });
            }
            foreach (var name in new[] { "Car Accident", "Truck Accident", "Motorcycle Accident", "Pedestrian Accident" })
            {
                if (!CaseTypes.Any(x => x.Name == name)) CaseTypes.Add(new CaseType { Name = name });
            }
            // App service names become route segments for AccessMiddleware ("Police Templates" -> "/police-templates").
            foreach (var (names, isAdmin) in new[]
            {
                ("Police Templates,Cover Templates,Placeholders,Marketing Library,Report,File,SearchCase,Finalized Documents,Downloads,Printer Preferences,Dashboard,Billing,Staff,Role,Case Types", false),
                ("Staff,Role,Dashboard,Membership,Payments,Stripe,Subscriber", true)
            })
            {
                foreach (var name in names.Split(','))
                {
                    if (!AppServices.Any(x => x.Name == name && x.IsAdmin == isAdmin)) AppServices.Add(new AppService { Name = name, IsAdmin = isAdmin });
                }
            }
            if (!Packages.Any())
            {
                Packages.AddRange(new Package { Name = "Monthly", Price = 49, Days = 30, Description = "One month of access", IsActive = true },
                    new Package { Name = "Yearly", Price = 499, Days = 365, Description = "One year of access", IsActive = true });
            }
            SaveChanges();
            var email = configuration["Seed:AdminEmail"];
            var password = configuration["Seed:AdminPassword"];
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(password) && !Users.Any(x => x.Email == email))
            {
                var admin = new User
                {
                    FirstName = "Admin", LastName = "", Email = email, Status = UserStatuses.Active, IsVerified = true,
                    UserRoleId = UserRoles.Single(x => x.Name == "admin").Id
                };
                admin.Password = new PasswordHasher<User>().HashPassword(admin, password);
                Users.Add(admin);
                SaveChanges();
            }
        }
    }
}
