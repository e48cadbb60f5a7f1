/*
 * Checks clsDawa against the local DAWA server that the DawaServer fixture starts. Every test in
 * ClsDawaTests reaches that server through the global default web proxy, calls one public method,
 * and compares the returned count, dictionary or object, and the rows left in the DataSet tables,
 * with the data the server serves. Grad2DegTests needs no server. The error test points the proxy
 * at a closed port; the constructor undoes this for the next test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using Xunit;

namespace AdrDawa.Tests
{
    public class Grad2DegTests
    {
        [Theory]
        [InlineData(100, 90)]
        [InlineData(300, 270)]
        [InlineData(-400, 180)]
        public void TurnsGonIntoDegreesWithinOneTurn(double gon, double degrees)
        {
            // Compared to 9 decimal places. -400 gon gives 180 degrees, not 0, so the result is
            // not simply gon times 0.9 reduced into one turn.
            Assert.Equal(degrees, clsDawa.grad2deg(gon), 9);
        }
    }

    public class ClsDawaTests : IClassFixture<DawaServer>
    {
        /// <summary>
        /// Ids of two access addresses the local server knows. The tests look rows up by them and
        /// expect them back from the search methods.
        /// </summary>
        private const string Aboulevarden12B = "0a000000-0000-4000-8000-000000000001";
        private const string Sondergade5 = "0a000000-0000-4000-8000-000000000002";
        /// <summary>
        /// Collects each message a method reports through its callback. xUnit builds a new instance
        /// per test, so Last() and Count see only that test's calls.
        /// </summary>
        private readonly List<string> messages = new List<string>();

        public ClsDawaTests(DawaServer server)
        {
            // This runs before every test while the fixture and its server are shared by the
            // class, so it restores the proxy that the closed-port test replaces.
            WebRequest.DefaultWebProxy = server.Proxy;
        }

        private DataSet WithStreets()
        {
            DataSet ds = new DataSet();
            // The GetAdr tests start from the street rows of municipality 751 loaded here. Null is
            // passed as the message callback.
            clsDawa.GetVej(ds, 751, null);
            return ds;
        }

        [Fact]
        public void SearchAdrXYFindsTheNearestAccessAddress()
        {
            // 25832 and 4326 are the EPSG codes of ETRS89 UTM zone 32 and WGS84. x is the easting
            // or longitude and y the northing or latitude, both passed as text.
            Dictionary<string, string> etrs = clsDawa.SearchAdrXY("575290", "6223290", 25832);
            Assert.Equal(Sondergade5, etrs["id"]);
            Assert.Equal("Søndergade", etrs["vejnavn"]);

            Dictionary<string, string> wgs = clsDawa.SearchAdrXY("10.2071", "56.1549", 4326);
            Assert.Equal("Åboulevarden", wgs["vejnavn"]);
            Assert.Equal("12B", wgs["husnr"]);
        }

        [Fact]
        public void GeokodAdrAddsTheAddressAsARow()
        {
            DataSet ds = new DataSet();
            // The return is the row count of the adr table, which is 1 because the DataSet starts
            // empty. X and Y come back as longitude and latitude, and POSTNR as an int.
            Assert.Equal(1, clsDawa.GeokodAdr(ds, "Åboulevarden 12B, 8000 Aarhus C"));

            DataRow row = ds.Tables["adr"].Rows[0];
            Assert.Equal("Åboulevarden", row["VEJNAVN"]);
            Assert.Equal("12B", row["HUSNR"]);
            Assert.Equal(8000, row["POSTNR"]);
            Assert.Equal(10.207, (double)row["X"], 9);
            Assert.Equal(56.155, (double)row["Y"], 9);
            Assert.Equal("Aarhus", row["KOMMUNE"]);
            Assert.Equal(Aboulevarden12B, row["ID"]);
        }

        [Fact]
        public void GeokodAdrReadsAHouseLetterApartAndNeedsAComma()
        {
            DataSet ds = new DataSet();
            Assert.Equal(1, clsDawa.GeokodAdr(ds, "Søndergade 5, 8000"));
            // Rows are appended, so the count grows to 2. Lower case, a double space and a house
            // letter apart from the number still give HUSNR 12B.
            Assert.Equal(2, clsDawa.GeokodAdr(ds, "åboulevarden  12 b, 8000"));
            Assert.Equal("12B", ds.Tables["adr"].Rows[1]["HUSNR"]);

            // Without the comma, and for a street the server does not know, no row is added and
            // the count stays 2.
            Assert.Equal(2, clsDawa.GeokodAdr(ds, "Åboulevarden 12B 8000"));
            Assert.Equal(2, clsDawa.GeokodAdr(ds, "Ukendtvej 1, 8000"));
        }

        [Fact]
        public void GetVejGivesARowPerStreetAndPostalCode()
        {
            DataSet ds = new DataSet();
            // Five rows. A street with no postal code gets POSTNR 0, and VEJKODE 400 gets one row
            // each for 8200 and 8210. The last message reports the count.
            Assert.Equal(5, clsDawa.GetVej(ds, 751, messages.Add));

            DataTable veje = ds.Tables["vej"];
            Assert.Equal(0, veje.Select("VEJNAVN='Markvej'").Single()["POSTNR"]);
            Assert.Equal(new[] { 8200, 8210 }, veje.Select("VEJKODE=400", "POSTNR").Select(r => (int)r["POSTNR"]));
            Assert.Equal("Aarhus C", veje.Select("VEJKODE=100").Single()["POSTDIST"]);
            Assert.Equal("Hentet 5", messages.Last());
        }

        [Fact]
        public void WithoutTheServiceGetVejAndGetAdrReportTheError()
        {
            // Binding to port 0 takes a free port, and stopping the listener leaves it closed, so
            // every request through this proxy is refused.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + closedPort);

            // On a failed request GetVej returns 0 and GetAdr returns -1, each reporting a message
            // that names the method.
            Assert.Equal(0, clsDawa.GetVej(new DataSet(), 751, messages.Add));
            Assert.StartsWith("Fejl i AWS.GetVej ", messages.Last());

            long seneste = 0;
            DateTime dato = DateTime.MinValue;
            bool full = false;
            Assert.Equal(-1, clsDawa.GetAdr(new DataSet(), 751, "", "", 0, 0, ref seneste, ref dato, ref full, messages.Add));
            Assert.StartsWith("Fejl i AWS.GetAdr ", messages.Last());
        }

        [Fact]
        public void SearchAdrGivesTheIdOrNothing()
        {
            // A match gives the address id. House number 99, which the server lacks, gives an
            // empty string rather than null.
            Assert.Equal(Sondergade5, clsDawa.SearchAdr("751", "0200", "5"));
            Assert.Equal("", clsDawa.SearchAdr("0751", "200", "99"));
        }

        [Fact]
        public void EnhedsAdrAndAdresseListTheUnitAddresses()
        {
            DataSet ds = new DataSet();
            Assert.Equal(2, clsDawa.EnhedsAdr(ds, Aboulevarden12B));
            // Sorted by ETAGE as text, "1" comes before "st".
            DataRow[] rows = ds.Tables["adr"].Select("", "ETAGE");
            Assert.Equal(new[] { "1", "st" }, rows.Select(r => (string)r["ETAGE"]));
            Assert.Equal(new[] { "th", "tv" }, rows.Select(r => (string)r["DOER"]));
            Assert.Equal(751001, rows[0]["KOMEJD"]);
            Assert.Equal(100, rows[0]["VEJKODE"]);

            // Afterwards the adr table holds only this one row, so the two unit rows added above
            // are not kept. BBRGUID holds a different id from the one passed in.
            Assert.Equal(1, clsDawa.Adresse(ds, Sondergade5));
            DataRow unit = ds.Tables["adr"].Rows.Cast<DataRow>().Single();
            Assert.Equal("0b000000-0000-4000-8000-000000000003", unit["BBRGUID"]);
            Assert.Equal("Søndergade", unit["VEJNAVN"]);
        }

        [Fact]
        public void GetAdresseEnhAndGetAdresseAADReadOneObject()
        {
            DawaAAD2 enh = clsDawa.GetAdresseEnh("0b000000-0000-4000-8000-000000000002", messages.Add);
            Assert.Equal("0b000000-0000-4000-8000-000000000002", enh.id);
            Assert.Equal("1", enh.status);

            DawaAAD2 aad = clsDawa.GetAdresseAAD(Aboulevarden12B, messages.Add);
            Assert.Equal("Åboulevarden", aad.vejstykke.navn);
            Assert.Equal("Aarhus", aad.kommune.navn);
            Assert.Equal("8000", aad.postnummer.nr);
            // Coordinates come back as strings, longitude first. The successful calls report no
            // message.
            Assert.Equal(new[] { "10.207", "56.155" }, aad.adgangspunkt.koordinater);
            Assert.Empty(messages);

            // An unknown id gives null and one message starting with "Fejl " for each call.
            Assert.Null(clsDawa.GetAdresseEnh("ukendt", messages.Add));
            Assert.Null(clsDawa.GetAdresseAAD("ukendt", messages.Add));
            Assert.Equal(2, messages.Count(m => m.StartsWith("Fejl ")));
        }

        [Fact]
        public void GetAdrFullSetFiltersOnAccuracyAndStatus()
        {
            DataSet ds = WithStreets();
            long seneste = 0;
            DateTime dato = DateTime.MinValue;
            bool full = false;
            // With 0 as the fifth argument, GetAdr loads the full set. It returns 3 rows, sets
            // seneste to 105 and dato to the time shown, and sets full to true.
            Assert.Equal(3, clsDawa.GetAdr(ds, 751, "", "", 0, 0, ref seneste, ref dato, ref full, messages.Add));
            Assert.Equal(105, seneste);
            Assert.Equal(new DateTime(2026, 3, 10, 8, 0, 0), dato);
            Assert.True(full);

            DataTable adr = ds.Tables["adr"];
            DataRow a = adr.Select("BBRGUID='" + Aboulevarden12B + "'").Single();
            // X here is 575100.5, not degrees as in GeokodAdr. POST joins postal code and district
            // with no space between them.
            Assert.Equal(575100.5, a["X"]);
            Assert.Equal(90.0, (double)a["RETN"], 9);
            Assert.Equal("8000Aarhus C", a["POST"]);
            Assert.Equal("2001 12a", a["MAT"]);
            Assert.Equal(751001, a["KOMEJD"]);
            // The row whose ABU is U keeps its street name but has no X, stored as DBNull.
            DataRow u = adr.Select("ABU='U'").Single();
            Assert.Equal("Markvej", u["VEJNAVN"]);
            Assert.Equal(DBNull.Value, u["X"]);

            // Against 3 rows with default arguments, "AB" as the fourth argument gives 2, and 1 as
            // the last number gives 4.
            Assert.Equal(2, clsDawa.GetAdr(ds, 751, "", "AB", 0, 0, ref seneste, ref dato, ref full, messages.Add));
            Assert.Equal(4, clsDawa.GetAdr(ds, 751, "", "", 0, 1, ref seneste, ref dato, ref full, messages.Add));
        }

        [Fact]
        public void GetAdrByEventsAppliesTheChangesOfTheMunicipality()
        {
            DataSet ds = WithStreets();
            long seneste = 0;
            DateTime dato = DateTime.MinValue;
            bool full = false;
            // 105 as the fifth argument leads to the event path. Full stays false, 2 rows are
            // returned, and a deletion lands in a separate slet table instead of adr.
            Assert.Equal(2, clsDawa.GetAdr(ds, 751, "", "", 105, 0, ref seneste, ref dato, ref full, messages.Add));
            Assert.False(full);

            DataTable adr = ds.Tables["adr"];
            DataRow updated = adr.Select("BBRGUID='0e000000-0000-4000-8000-000000000001'").Single();
            Assert.Equal("7A", updated["HUSNR"]);
            Assert.Equal("update", updated["OPERATION"]);
            Assert.Equal(575325.0, updated["X"]);

            DataRow completed = adr.Select("BBRGUID='" + Sondergade5 + "'").Single();
            // This row also gets KOMEJD, MAT and POST filled, as in the full set.
            Assert.Equal(751002, completed["KOMEJD"]);
            Assert.Equal("2001 7b", completed["MAT"]);
            Assert.Equal("8000Aarhus C", completed["POST"]);

            DataRow deleted = ds.Tables["slet"].Rows.Cast<DataRow>().Single();
            Assert.Equal("0e000000-0000-4000-8000-000000000009", deleted["BBRGUID"]);
            Assert.Equal("9", deleted["HUSNR"]);
        }

        [Fact]
        public void GetSekvensGivesTheLowestNumberInTheWindow()
        {
            Assert.Equal(101, clsDawa.GetSekvens(new DateTime(2026, 3, 1)));
            // A date before every number the server holds gives 0.
            Assert.Equal(0, clsDawa.GetSekvens(new DateTime(2025, 1, 1)));
        }
    }
}
