/*
 * Calls the private static PrepareConnectionString by reflection, giving it a configured
 * connection string that sets TrustServerCertificate=False as its last argument. It checks that
 * the built string keeps that setting false.
 */
using System.Reflection;
using Aras.Server.Core;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Aras.Tests.Core;

public class InnovatorSQLServerDatabaseTests
{
    [Fact]
    public void AConfiguredConnectionStringKeepsItsOwnCertificateSetting()
    {
        var prepare = typeof(InnovatorSQLServerDatabase).GetMethod("PrepareConnectionString", BindingFlags.NonPublic | BindingFlags.Static)!;

        var connectionString = (string)prepare.Invoke(null, new object[] { "InnovatorSolutions", "127.0.0.1", "innovator_regular", "innovator", 30,
            ApplicationIntent.ReadWrite, "Innovator", "Data Source=127.0.0.1;Initial Catalog=InnovatorSolutions;Integrated Security=True;TrustServerCertificate=False" })!;

        Assert.False(new SqlConnectionStringBuilder(connectionString).TrustServerCertificate);
    }
}
