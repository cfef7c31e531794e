/*
 * These tests cover Runtime.CreateNC and the CNC base class: the controller type and connection
 * state, the exceptions thrown by static data that has not been read, CncException clearing the
 * connection, and the window defaults. ConnectedNC sets the protected flag so that a connected
 * controller exists without a link.
 */
using System.Configuration;
using System.Drawing;
using RalvaVel.CNC;
using Xunit;

public class CNCTests
{
    [Fact]
    public void CreateNC_builds_a_disconnected_FANUC_controller()
    {
        // Each test creates its own controller through the static Runtime.NC.
        Runtime.CreateNC("127.0.0.1");

        Assert.IsType<FANUC>(Runtime.NC);
        Assert.Equal(CNC.NcType.FANUC, Runtime.NC.Type);
        Assert.False(Runtime.NC.Connected);
    }

    [Fact]
    public void Static_data_throws_until_it_is_read()
    {
        Runtime.CreateNC("127.0.0.1");

        // Both static-data properties throw SettingsPropertyNotFoundException until the data is
        // read.
        Assert.Throws<SettingsPropertyNotFoundException>(() => Runtime.NC.Matricola);
        Assert.Throws<SettingsPropertyNotFoundException>(() => Runtime.NC.ManineMagazzino);
    }

    [Fact]
    public void CncException_marks_a_connected_controller_disconnected()
    {
        var nc = new ConnectedNC();
        Assert.True(nc.Connected);

        string status = "";
        // Status is passed by reference, but only the connection flag is checked.
        nc.CncException(ref status);

        Assert.False(nc.Connected);
    }

    [Fact]
    public void The_window_defaults_to_800_by_600_at_the_origin()
    {
        Runtime.CreateNC("127.0.0.1");

        Assert.Equal(new Size(800, 600), Runtime.NC.CncWindowSize);
        Assert.Equal(new Point(0, 0), Runtime.NC.CncWindowPosition);
    }

    /// <summary>
    /// Setting the protected _bConnected field directly yields a controller that reports Connected
    /// without any connection.
    /// </summary>
    private class ConnectedNC : CNC
    {
        public ConnectedNC()
        {
            _bConnected = true;
        }
    }
}
