/*
 * Runs the install steps of ConsoleInstallProvider and checks where each leaves its mark. Setting
 * the local machine id is checked in the static config, in the config file and in the computer
 * table. The SQL Server and Oracle connection tests are run against a port with no listener, and
 * the Oracle test also runs against a TcpListener, which lets the call pass the connect step and
 * reach its tablespace check.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using VALRELIO.Services.AccessGate.ServiceImp;
using Xunit;

namespace ServiceImp.Tests
{
    /// <summary>Install jobs of ConsoleInstallProvider that run here: local machine id, SQL Server and Oracle connection tests.</summary>
    public class InstallTests
    {
        [Fact]
        public void InstallLocalMachineIdMarksComputerConfigured()
        {
            Db.Reset();
            // Two computers are seeded so the test can show that only the chosen id has its config
            // status set to 1, while c2 keeps 0.
            Db.Computer("c1", "Local", configStatus: 0);
            Db.Computer("c2", "Other", configStatus: 0);
            Assert.True(new ConsoleInstallProvider().InstallLocalMachineId("c1"));
            Assert.Equal("c1", ConfigConstString.LocalMachineId);
            // The file is reread from the install path so the assertion checks what was persisted,
            // not only the static value.
            var file = Xml.XmlDeserialize<SysConfig>(File.ReadAllText(Path.Combine(ConfigConstString.ValrelioInstallPath, ConfigConstString.ValrelioConfigFileName)));
            Assert.Equal("c1", file.AppSettings.Single(a => a.Name == "LocalMachineId").Value);
            Assert.Equal(1, Db.Scalar<int>("SELECT F_COMPUTER_CONFIG_STATUS FROM T_TPM_SERVICE_COMPUTER WHERE F_COMPUTER_ID='c1'"));
            Assert.Equal(0, Db.Scalar<int>("SELECT F_COMPUTER_CONFIG_STATUS FROM T_TPM_SERVICE_COMPUTER WHERE F_COMPUTER_ID='c2'"));
        }

        [Fact]
        public void TestSqlConnectSurfacesConnectionError()
        {
            // The connect failure is expected to surface to the caller as a SqlException rather
            // than come back as false.
            Assert.Throws<SqlException>(() => new ConsoleInstallProvider().TestSqlConnect("127.0.0.1," + ConsoleListener.FreePort(), "sa", "pw"));
        }

        [Fact]
        public void TestOracleConnectErrors()
        {
            var provider = new ConsoleInstallProvider();
            Assert.Contains("无应答", Assert.Throws<Exception>(() => provider.TestOracleConnect("127.0.0.1:" + ConsoleListener.FreePort(), "orcl", "u", "p")).Message);
            // Port 0 lets the OS pick a free port. With something listening, the expected message
            // names the missing tablespace: system when none is passed, or the fifth argument. An
            // empty tablespace name returns true.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                string addr = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                Assert.Equal("未找到表空间:system", Assert.Throws<Exception>(() => provider.TestOracleConnect(addr, "orcl", "u", "p")).Message);
                Assert.Equal("未找到表空间:users", Assert.Throws<Exception>(() => provider.TestOracleConnect(addr, "orcl", "u", "p", "users")).Message);
                Assert.True(provider.TestOracleConnect(addr, "orcl", "u", "p", ""));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
