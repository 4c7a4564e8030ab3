/*
 * Sends plain-text alert and test emails over SMTP using the user's settings. Send does nothing
 * while email is disabled, while SendTest always tries; both build their subject and body and hand
 * them to SendMessage. SendMessage cleans the recipient list and throws InvalidOperationException
 * before connecting when the host, sender or recipients are missing.
 */
using System.Net;
using System.Net.Mail;

namespace ERWebWatcher;

public static class EmailService
{
    public static void Send(AppSettings settings, string phrase, int qty)
    {
        if (!settings.EnableEmail) return;
        SendMessage(settings,
            $"AI Flowsense Alert - {phrase}",
            $"The phrase '{phrase}' appeared {qty} times in the latest scan at {DateTime.Now:yyyy-MM-dd HH:mm:ss}.");
    }

    public static void SendTest(AppSettings settings)
    {
        SendMessage(settings,
            "AI Flowsense - Test Email",
            $"This is a test message from AI Flowsense at {DateTime.Now:yyyy-MM-dd HH:mm:ss}.");
    }

    private static void SendMessage(AppSettings settings, string subject, string body)
    {
        // Example: [" a@x ", "A@X", ""] becomes ["a@x"]; at most the first 10 distinct addresses
        // are kept.
        var recipients = settings.AlertEmails
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();

        if (string.IsNullOrWhiteSpace(settings.SmtpHost))
            throw new InvalidOperationException("SMTP host is empty.");
        if (string.IsNullOrWhiteSpace(settings.SmtpUser))
            throw new InvalidOperationException("Sender email / SMTP user is empty.");
        if (recipients.Count == 0)
            throw new InvalidOperationException("Please add at least one recipient email.");

        using var msg = new MailMessage
        {
            From = new MailAddress(settings.SmtpUser),
            Subject = subject,
            Body = body,
            IsBodyHtml = false
        };
        foreach (var to in recipients) msg.To.Add(to);

        using var smtp = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
        {
            EnableSsl = settings.SmtpEnableSsl,
            Credentials = new NetworkCredential(settings.SmtpUser, settings.SmtpPassword),
            DeliveryMethod = SmtpDeliveryMethod.Network
        };
        // Sending is synchronous, so the calling thread waits for the server.
        smtp.Send(msg);
    }
}
