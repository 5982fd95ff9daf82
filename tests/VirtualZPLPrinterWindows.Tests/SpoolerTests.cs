/*
 * Tests the printer spooler against a state file named by WINSPOOL_STATE, where each port and
 * printer is a tab-separated line. Each test points that variable and XDG_DATA_HOME at fresh
 * temporary paths, so saved settings and spooler state don't leak between tests.
 */
using System;
using System.IO;
using Xunit;

public class SpoolerTests
{
    private readonly string state = Path.Combine(Path.GetTempPath(), "winspool-" + Guid.NewGuid().ToString("N") + ".txt");

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own unique paths.
    /// </summary>
    public SpoolerTests()
    {
        Environment.SetEnvironmentVariable("WINSPOOL_STATE", state);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "vzp-tests-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public void HandleCommandInstallsOnePrinterOnOnePortForTheSavedAddress()
    {
        var settings = AppSettings.Load();
        settings.SetPort(9101);
        settings.Save();

        ServiceHost.HandleCommand();
        // Running the command a second time must not add a duplicate port or printer line.
        ServiceHost.HandleCommand();

        Assert.Equal(new[] { "port\t127.0.0.1:9101", "printer\t" + Program.AppName + "\t127.0.0.1:9101" }, File.ReadAllLines(state));
    }

    [Fact]
    public void DeleteRemotePortRemovesThePort()
    {
        PrinterSpooler.AddPort(PrinterSpooler.CreatePortInfo("127.0.0.1:9102", 9102));
        PrinterSpooler.DeleteRemotePort(PrinterSpooler.CreatePrinterInfo("127.0.0.1:9102", 9102));

        Assert.Empty(File.ReadAllLines(state));
    }

    [Fact]
    public void RemovingAMissingPrinterThrowsWithTheSpoolerMessage()
    {
        var ex = Assert.Throws<Exception>(() => PrinterSpooler.RemovePrinter("No Such Printer"));
        // Only the ending is checked: the quoted printer name followed by the Windows message for
        // that error code.
        Assert.EndsWith("No Such Printer\" " + new System.ComponentModel.Win32Exception(1801).Message, ex.Message);
    }
}
