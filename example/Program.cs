using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using AdrDawa;

namespace Example
{
    /// <summary>
    /// Geocodes the address text given on the command line ("street number, postal code") and
    /// then looks up the access address nearest to the point that was found.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Example.exe \"<street> <number>, <postal code>\"");
                return 2;
            }
            DataSet ds = new DataSet();
            if (clsDawa.GeokodAdr(ds, args[0]) == 0)
            {
                Console.Error.WriteLine("No address found for \"" + args[0] + "\".");
                return 1;
            }
            DataRow row = ds.Tables["adr"].Rows[0];
            Console.WriteLine("Geocoded: {0} {1}, {2} ({3} Municipality) X={4} Y={5} id={6}",
                row["VEJNAVN"], row["HUSNR"], row["POSTNR"], row["KOMMUNE"], row["X"], row["Y"], row["ID"]);

            string x = ((double)row["X"]).ToString(CultureInfo.InvariantCulture);
            string y = ((double)row["Y"]).ToString(CultureInfo.InvariantCulture);
            Dictionary<string, string> nearest = clsDawa.SearchAdrXY(x, y, 4326);
            Console.WriteLine("Nearest access address: {0} {1}, {2}", nearest["vejnavn"], nearest["husnr"], nearest["postnr"]);
            return 0;
        }
    }
}
