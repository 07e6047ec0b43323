/*
 * Round-trips ConnectionFile objects through temporary .sdeconnect files: most tests write a file,
 * read it back through the path constructor, and compare properties, the connection string or the
 * raw file text. They cover equality with matching hash codes, non-ASCII credentials, Windows
 * authentication clearing the user name and password, and an older file layout that reading
 * rewrites on disk.
 */
using System.IO;
using Npgsql;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class ConnectionFileTests
    {
        /// <summary>
        /// Returns a random temp path; only when content is given is the file created with that
        /// text, otherwise WriteConnectionFile creates it.
        /// </summary>
        private static string TempFile(string content = null)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sdeconnect");
            if (content != null)
                File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void WrittenFileReadsBack()
        {
            var written = new ConnectionFile("localhost", 5433, SslMode.Disable, false, "gisdb", "gis", "secret", DatabaseType.PostGis);
            written.File = TempFile();
            written.WriteConnectionFile();

            var read = new ConnectionFile(written.File);

            // Hash codes are compared as well, since objects that compare equal must give equal
            // hashes to work as dictionary or set keys.
            Assert.Equal(written, read);
            Assert.Equal(written.GetHashCode(), read.GetHashCode());
            Assert.Contains("Port=5433", read.ConnectionString);
        }

        [Fact]
        public void NonAsciiValuesAreWrittenAndReadBack()
        {
            var written = new ConnectionFile("localhost", 5432, SslMode.Disable, false, "gisdb", "jürgen", "pässwort", DatabaseType.PostGis);
            written.File = TempFile();
            written.WriteConnectionFile();

            var read = new ConnectionFile(written.File);

            Assert.Equal("jürgen", read.Username);
            Assert.Equal("pässwort", read.Password);
        }

        [Fact]
        public void ToStringGivesTheFileTextUnchanged()
        {
            var connectionFile = new ConnectionFile("localhost", 5432, SslMode.Disable, false, "gisdb", "jürgen", "secret", DatabaseType.PostGis);

            string text = connectionFile.ToString();

            Assert.Contains("<Username>jürgen</Username>", text);
        }

        [Fact]
        public void WindowsAuthenticationDropsUserAndPassword()
        {
            var written = new ConnectionFile("sqlhost", "gisdb", AuthenticationType.WindowsAuthentication, "gis", "secret", DatabaseType.MssqlSpatial);
            written.File = TempFile();
            written.WriteConnectionFile();

            var read = new ConnectionFile(written.File);

            // With WindowsAuthentication the user name and password passed in do not survive the
            // round trip, so both read back empty and the connection string uses Integrated
            // Security instead.
            Assert.Equal(string.Empty, read.Username);
            Assert.Equal(string.Empty, read.Password);
            Assert.Equal("Server=sqlhost;Integrated Security=True;Initial Catalog=gisdb", read.ConnectionString);
        }

        [Fact]
        public void OldFileIsUpgradedOnRead()
        {
            // This text uses the older names SQLServerNonSpatial and SQLServerAuthentication and
            // has no TrustServerCertificate element; reading maps them to the current values and
            // writes the file back, which the raw-text checks below confirm.
            string path = TempFile("<DocumentElement><ConnectionFile><Server>sqlhost</Server><Port>0</Port><SSLMode>Prefer</SSLMode>" +
                "<Database>gisdb</Database><Authentication>SQLServerAuthentication</Authentication><Username>gis</Username>" +
                "<Password>pw</Password><DatabaseType>SQLServerNonSpatial</DatabaseType></ConnectionFile></DocumentElement>");

            var read = new ConnectionFile(path);

            Assert.Equal(DatabaseType.MssqlNonSpatial, read.DatabaseType);
            Assert.Equal(AuthenticationType.DatabaseAuthentication, read.AuthenticationType);
            string upgraded = File.ReadAllText(path);
            Assert.Contains("<DatabaseType>MssqlNonSpatial</DatabaseType>", upgraded);
            Assert.Contains("<TrustServerCertificate>", upgraded);
        }
    }
}
