/*
 * Sends a single HTML email over SMTP with MailKit. On every call it reads the sender, host, port
 * and optional credentials from the Smtp configuration section. Each send opens its own
 * connection, uses it and closes it, so no client is shared between calls or threads.
 */
using MailKit.Net.Smtp;
using MimeKit;

namespace DataLayer.EmailConfigurations
{
    public interface IEmailServices
    {
        Task SendEmailAsync(string to, string subject, string html);
    }

    public class EmailServices : IEmailServices
    {
        private readonly IConfiguration _configuration;

        public EmailServices(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task SendEmailAsync(string to, string subject, string html)
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(_configuration["Smtp:From"]));
            message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject;
            message.Body = new TextPart("html") { Text = html };
            using var client = new SmtpClient();
            // The port is parsed on every call, so a missing or non-numeric Smtp:Port throws
            // before any connection is made. SecureSocketOptions.Auto lets MailKit choose TLS from
            // the port and what the server offers.
            await client.ConnectAsync(_configuration["Smtp:Host"], int.Parse(_configuration["Smtp:Port"]), MailKit.Security.SecureSocketOptions.Auto);
            // When no Smtp:UserName is configured, the message is sent without logging in.
            if (!string.IsNullOrEmpty(_configuration["Smtp:UserName"]))
            {
                await client.AuthenticateAsync(_configuration["Smtp:UserName"], _configuration["Smtp:Password"]);
            }
            await client.SendAsync(message);
            // Passing true sends QUIT to the server before the connection closes.
            await client.DisconnectAsync(true);
        }
    }
}
