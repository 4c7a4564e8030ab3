/*
 * Sends real mail through a local SmtpServer and reads the delivered files back. The tests check
 * recipient cleanup, the EnableEmail switch, and which errors arise before or during connection.
 */
using System.Net.Mail;
using Xunit;

namespace ERWebWatcher.Tests;

public class EmailTests
{
    [Fact]
    public void TestEmailReachesEveryRecipientOnce()
    {
        using var server = new SmtpServer().Start();
        var settings = server.Settings();
        // The padded and uppercase copies of one address collapse to one, and the blank entry is
        // dropped. With the 11 added addresses, only ten distinct recipients get the message: a
        // plus r1 to r9.
        settings.AlertEmails = new() { " a@example.test ", "A@EXAMPLE.TEST", "" };
        settings.AlertEmails.AddRange(Enumerable.Range(1, 11).Select(i => $"r{i}@example.test"));

        EmailService.SendTest(settings);

        var message = Assert.Single(server.Messages());
        Assert.Contains("Subject: AI Flowsense - Test Email", message);
        // X-RcptTo carries the envelope recipients as stamped by the receiving server.
        // Substring(9) cuts off the header name.
        var rcpt = message.Split('\n').Single(l => l.StartsWith("X-RcptTo:")).Substring(9).Split(',').Select(x => x.Trim());
        Assert.Equal(new[] { "a@example.test" }.Concat(Enumerable.Range(1, 9).Select(i => $"r{i}@example.test")), rcpt);
    }

    [Fact]
    public void AlertIsSentOnlyWhenEmailAlertsAreEnabled()
    {
        using var server = new SmtpServer().Start();
        var settings = server.Settings();

        // EnableEmail is false in these settings, so this call sends nothing.
        EmailService.Send(settings, "Bay A", 12);
        Assert.Empty(server.Messages());

        settings.EnableEmail = true;
        EmailService.Send(settings, "Bay A", 12);
        var message = Assert.Single(server.Messages());
        Assert.Contains("Subject: AI Flowsense Alert - Bay A", message);
        Assert.Contains("The phrase 'Bay A' appeared 12 times", message);
    }

    [Theory]
    [InlineData("host")]
    [InlineData("sender")]
    [InlineData("recipients")]
    public void MissingSettingThrowsBeforeConnecting(string missing)
    {
        // Nothing listens on the port, so any connection attempt would fail with SmtpException.
        var settings = new SmtpServer().Settings();
        if (missing == "host") settings.SmtpHost = " ";
        if (missing == "sender") settings.SmtpUser = "";
        if (missing == "recipients") settings.AlertEmails = new() { " " };

        // Start is never called, so an InvalidOperationException here shows validation fails
        // before any connection is tried.
        Assert.Throws<InvalidOperationException>(() => EmailService.SendTest(settings));
    }

    [Fact]
    public void RefusedConnectionThrows()
    {
        // With no server on the chosen port, the connection is refused and surfaces as
        // SmtpException.
        Assert.Throws<SmtpException>(() => EmailService.SendTest(new SmtpServer().Settings()));
    }
}
