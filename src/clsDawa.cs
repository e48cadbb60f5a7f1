/*
 * Fetches address, street and change-feed data from the public address web service over HTTP and
 * loads it into DataSet tables named "adr", "vej" and "slet" for the caller. Responses arrive
 * either as CSV, read with CsvReader using its header row, or as JSON, read by Newtonsoft into the
 * DawaFindAdr, DawaAdr2, DawaVej, DawaAAD2 and DawaAADSek types. GetVej fills "vej". GetAdr then
 * reads "vej", when it exists, to fill in missing street names and postal district names, and
 * passes rows that lack parcel data to GetMat for one lookup per row. EnhedsAdr, Adresse and
 * GetAdr drop and rebuild "adr", while GeokodAdr keeps an existing "adr" and only adds missing
 * columns and new rows. MyParse and grad2deg turn text coordinates and text directions into
 * doubles for those rows.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using LumenWorks.Framework.IO.Csv;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;

namespace AdrDawa
{
    /// <summary>
    /// Holds only static members. The one piece of shared state is the cli field, so every caller
    /// of the class in the process uses the same WebClient.
    /// </summary>
    public class clsDawa
    {
        /// <summary>
        /// Created lazily by GeokodAdr on its first successful address split. It is then used for
        /// both the autocomplete request and the full address request in that method.
        /// </summary>
        static WebClient cli;

        /// <summary>
        /// Reverse lookup. Sends x, y and SRID to the service and returns the first CSV data row as
        /// a map from column header to field text. x and y go into the query exactly as passed.
        /// With no data row the dictionary comes back empty. A header that appears twice would make
        /// Add throw, and that exception leaves the method.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> SearchAdrXY(string x, string y, int SRID)
        {
            System.Collections.Generic.Dictionary<string, string> dict = new Dictionary<string, string>();
            string r = "http://dawa.aws.dk/adgangsadresser/reverse?format=csv&x=" + x + "&y=" + y + "&srid=" + SRID;
            WebRequest req = WebRequest.Create(r);
            req.ContentType = "application/x-www-form-urlencoded;charset= ISO-8859-1";
            req.Method = "GET";
            // Multiplies whatever timeout the request already has. With the framework default of
            // 100000 ms this gives 300000 ms.
            req.Timeout = req.Timeout * 3;

            // Passing true makes CsvReader treat the first line as headers. ReadNextRecord
            // therefore lands on the first data row, and GetFieldHeaders returns the column names
            // in the same order as rdr[i].
            CsvReader rdr = new CsvReader(new StreamReader(req.GetResponse().GetResponseStream()), true);
            if (rdr.ReadNextRecord()) // foerste linje er vaerdierne
            {

                string[] headers = rdr.GetFieldHeaders();
                for (int i = 0; i < rdr.FieldCount; i++)
                {
                    dict.Add(headers[i], rdr[i]);
                }
            }
            rdr.Dispose();
            return dict;
        }

        /// <summary>
        /// Geocodes free text in the form "street housenumber, postcode ...". It finds an address
        /// id through the autocomplete service, then fetches that address and appends one row to
        /// "adr". Example: "Vestergade 12 B, 8000 Town" gives postnr "8000", street "Vestergade"
        /// and house number "12B". The method returns the table's total row count, which includes
        /// rows from earlier calls. A caller has to compare that count with the previous one to
        /// tell whether this call found anything.
        /// </summary>
        public static int GeokodAdr(DataSet ds, String adrText)
        {
            string husnr, vejnavn, postnr = "", id = "";
            int kendtPostnr = 0;
            husnr = "";
            vejnavn = "";

            DataTable dt = null;
            // The table is reused when present, so repeated calls add up rows. Each column is
            // added only if missing, so a table built elsewhere keeps the columns and types it
            // already has.
            if (ds.Tables.IndexOf("adr") < 0)
            {
                dt = ds.Tables.Add("adr");
            }
            else
            {
                dt = ds.Tables["adr"];
            }
            if (dt.Columns.IndexOf("VEJNAVN") < 0) dt.Columns.Add("VEJNAVN", typeof(string));
            if (dt.Columns.IndexOf("HUSNR") < 0) dt.Columns.Add("HUSNR", typeof(string));
            if (dt.Columns.IndexOf("POSTNR") < 0) dt.Columns.Add("POSTNR", typeof(int));
            if (dt.Columns.IndexOf("X") < 0) dt.Columns.Add("X", typeof(double));
            if (dt.Columns.IndexOf("Y") < 0) dt.Columns.Add("Y", typeof(double));
            if (dt.Columns.IndexOf("CHANGED") < 0) dt.Columns.Add("CHANGED", typeof(int));
            if (dt.Columns.IndexOf("ID") < 0) dt.Columns.Add("ID", typeof(string));
            if (dt.Columns.IndexOf("KOMMUNE") < 0) dt.Columns.Add("KOMMUNE", typeof(string));

            if (kendtPostnr == 0)
            {
                // At least one comma is required. Without one, no request is made and the current
                // row count is returned.
                string[] ss = adrText.Split(',');
                if (ss.Length > 1)
                {
                    postnr = ss[ss.Length - 1].Trim();
                    // Only the first four characters of the last comma part are kept. For example,
                    // "8000 Town" becomes "8000".
                    if (postnr.Length > 4) postnr = postnr.Substring(0, 4);
                    vejnavn = ss[0].Trim();
                    // The first digit anywhere in the first part starts the house number. When
                    // that part begins with a digit (fi is 0) or has no digit (fi is -1), no
                    // lookup is made.
                    int fi = vejnavn.IndexOfAny("0123456789".ToCharArray());
                    if (fi > 0)
                    {
                        husnr = vejnavn.Substring(fi).Trim().Replace("  ", " ");
                        // Each Replace only halves runs of spaces, so the loop repeats until no
                        // double space remains. After that, Split(' ') gives no empty tokens
                        // between words.
                        while (husnr.IndexOf("  ") > 0)
                        {
                            husnr = husnr.Replace("  ", " ");
                        }
                        string[] hss = husnr.Split(' ');
                        if (hss.Length > 1)
                        {
                            husnr = hss[0];
                            // A second token is glued on as a house letter only when it starts
                            // with a non-digit, is under three characters long and is not "ST" in
                            // any case. "12 B" gives "12B", "12 st" gives "12", and "12 3" gives
                            // "12". The token is appended as typed, not uppercased.
                            if (!char.IsNumber(hss[1].ToCharArray()[0]) && hss[1].Length < 3 && !hss[1].ToUpper().Equals("ST"))
                            {
                                husnr += hss[1];
                            }
                        }
                        vejnavn = vejnavn.Substring(0, fi).Trim();
                        // The query puts the street, a space, the house number, a comma and the
                        // postcode together. For the example above it is "Vestergade 12B,8000".
                        string ads = "http://dawa.aws.dk/adresser/autocomplete?q=" + vejnavn + " " + husnr + "," + postnr;
                        if (cli == null)
                        {
                            cli = new WebClient();
                        }
                        JArray result = JArray.Parse(cli.DownloadString(ads));
                        if (result.Count > 0)
                        {
                            // Only the first suggestion is used. Its nested adresse.id drives the
                            // second request below.
                            id = JsonConvert.DeserializeObject<DawaFindAdr>(result[0].ToString()).adresse.id;
                        }
                        cli.Dispose();
                    }
                }
            }
            // id stays empty unless the autocomplete returned at least one match, so the full
            // address request only runs after a hit.
            if (id.Length > 0) // foerste gang naar adr-id kendes
            {
                string r = "http://dawa.aws.dk/adresser?id=" + id;
                JArray result = JArray.Parse(cli.DownloadString(r));
                if (result.Count > 0)
                {
                    DawaAdr2 daa = JsonConvert.DeserializeObject<DawaAdr2>(result[0].ToString());
                    DataRow dr = dt.NewRow();

                    // "husnr" reaches the HUSNR column because the DataRow indexer falls back to a
                    // case-insensitive column name match.
                    dr["husnr"] = daa.adgangsadresse.husnr;
                    dr["VEJNAVN"] = daa.adgangsadresse.vejstykke.navn;
                    dr["POSTNR"] = daa.adgangsadresse.postnummer.nr;
                    // koordinater[0] goes to X and koordinater[1] goes to Y. MyParse turns text it
                    // cannot read into 0.
                    dr["X"] = MyParse(daa.adgangsadresse.adgangspunkt.koordinater[0]);
                    dr["Y"] = MyParse(daa.adgangsadresse.adgangspunkt.koordinater[1]);
                    if (dt.Columns.IndexOf("KOMMUNE") >= 0) dr["KOMMUNE"] = daa.adgangsadresse.kommune.navn;
                    if (dt.Columns.IndexOf("ID") >= 0) dr["ID"] = daa.adgangsadresse.id;

                    dt.Rows.Add(dr);
                }
                cli.Dispose();
            }

            return dt.Rows.Count;
        }

        /// <summary>
        /// Loads every street segment of one municipality into "vej". Each street gets one row per
        /// postal code it touches. The method returns the number of rows this call added, or 0
        /// after any failure. msg may be null, because every use of it is guarded.
        /// </summary>
        public static int GetVej(DataSet ds, long komnr, Action<String> msg)
        {
            WebResponse rres = null;
            try
            {

                int vejcount = 0;
                DataTable veje = null;
                if (ds.Tables.IndexOf("vej") >= 0)
                {
                    veje = ds.Tables["vej"];
                }
                else
                {
                    veje = ds.Tables.Add("vej");
                }
                // Columns are added only when missing, so rows from earlier calls and other
                // municipalities stay in the table next to the new ones.
                if (veje.Columns.IndexOf("VEJKODE") < 0) veje.Columns.Add("VEJKODE", typeof(int));
                if (veje.Columns.IndexOf("VEJNAVN") < 0) veje.Columns.Add("VEJNAVN", typeof(string));
                if (veje.Columns.IndexOf("POSTNR") < 0) veje.Columns.Add("POSTNR", typeof(int));
                if (veje.Columns.IndexOf("POSTDIST") < 0) veje.Columns.Add("POSTDIST", typeof(string));
                if (veje.Columns.IndexOf("CHANGED") < 0) veje.Columns.Add("CHANGED", typeof(int));
                if (veje.Columns.IndexOf("KOMNR") < 0) veje.Columns.Add("KOMNR", typeof(int));


                if (msg != null) msg("Henter vejnavne");


                // The municipality code is padded to four digits. For example, 101 becomes "0101".
                string r = "http://dawa.aws.dk/vejstykker?kommunekode=" + komnr.ToString("0000");

                WebRequest rreq = WebRequest.Create(r);
                rres = rreq.GetResponse();
                StreamReader rsr = new StreamReader(rres.GetResponseStream());
                JArray result = JArray.Parse(rsr.ReadToEnd());

                for (int i = 0; i < result.Count; i++)
                {
                    DawaVej vej = JsonConvert.DeserializeObject<DawaVej>(result[i].ToString());
                    // A segment with no postal codes still gives one row, with POSTNR 0 and an
                    // empty POSTDIST. A segment listing two postal codes gives two rows that share
                    // VEJKODE and VEJNAVN, so vejcount counts rows, not streets.
                    if (vej.postnumre.Length == 0)
                    {
                        DataRow vrow = veje.NewRow();
                        vrow["VEJKODE"] = vej.kode;
                        vrow["VEJNAVN"] = vej.navn;
                        vrow["KOMNR"] = komnr;
                        vrow["POSTNR"] = 0;
                        vrow["POSTDIST"] = "";
                        veje.Rows.Add(vrow);
                        vejcount++;
                    }
                    else
                    {
                        for (int j = 0; j < vej.postnumre.Length; j++)
                        {
                            DataRow vrow = veje.NewRow();
                            vrow["VEJKODE"] = vej.kode;
                            vrow["VEJNAVN"] = vej.navn;
                            vrow["POSTNR"] = vej.postnumre[j].nr;
                            vrow["POSTDIST"] = vej.postnumre[j].navn;
                            vrow["KOMNR"] = komnr;
                            veje.Rows.Add(vrow);
                            vejcount++;
                        }
                    }
                }
                rres.Close();
                if (msg != null) msg("Hentet " + vejcount);
                return vejcount;
            }
            catch (Exception ex)
            {
                // Any exception is reported through msg and the response is closed. Rows added
                // before the failure remain in "vej", even though the method then returns 0.
                if (msg != null) msg("Fejl i AWS.GetVej " + ex.Message);
                if (rres != null) rres.Close();
            }

            return 0;
        }

        /// <summary>
        /// Looks up one access address by municipality code, street code and house number. It
        /// returns the first field of the first CSV data row, or "" when there is none. Any further
        /// rows are ignored. Exceptions from the request are not caught here.
        /// </summary>
        public static string SearchAdr(String komnr, String vejkode, String husnr)
        {
            string aadrid = "";
            string r = "http://dawa.aws.dk/adgangsadresser?format=csv&husnr=" + husnr + "&vejkode=" + vejkode + "&kommunekode=" + komnr;

            WebRequest req = HttpWebRequest.Create(r);
            req.ContentType = "application/x-www-form-urlencoded;charset= ISO-8859-1";
            req.Method = "GET";
            req.Timeout = req.Timeout * 3;

            WebResponse res = req.GetResponse();
            CsvReader rdr = new CsvReader(new StreamReader(res.GetResponseStream()), true);

            if (rdr.ReadNextRecord())//Der skal kun findes 1
            {
                aadrid = rdr[0];
            }
            rdr.Dispose();
            res.Close();
            return aadrid;
        }

        /// <summary>
        /// Lists the unit addresses that belong to one access address id. It rebuilds "adr" with
        /// exactly these eight columns and adds one row per CSV record. KILDE is created but never
        /// filled. The method returns the row count.
        /// </summary>
        public static int EnhedsAdr(DataSet ds, string aadr_id)
        {
            if (ds == null)
            {
                ds = new DataSet();
            }
            // Dropping the table means results from earlier calls are gone. It also means the
            // column set is always the one defined below, whatever an earlier loader had added.
            if (ds.Tables.IndexOf("adr") >= 0) //Remve
            {
                ds.Tables.Remove("adr");
            }

            DataTable adrdt = ds.Tables.Add("adr");
            DataRow dr = null;

            adrdt.Columns.Add(new DataColumn("BBRGUID", typeof(string)));
            adrdt.Columns.Add(new DataColumn("KOMEJD", typeof(int)));
            adrdt.Columns.Add(new DataColumn("VEJKODE", typeof(int)));
            adrdt.Columns.Add(new DataColumn("HUSNR", typeof(string)));
            adrdt.Columns.Add(new DataColumn("KILDE", typeof(string)));
            adrdt.Columns.Add(new DataColumn("VEJNAVN", typeof(string)));
            adrdt.Columns.Add(new DataColumn("ETAGE", typeof(string)));
            adrdt.Columns.Add(new DataColumn("DOER", typeof(string)));

            string r = "http://dawa.aws.dk/adresser?format=csv&adgangsadresseid=" + aadr_id;

            WebRequest req = HttpWebRequest.Create(r);
            req.ContentType = "application/x-www-form-urlencoded;charset= ISO-8859-1";
            req.Method = "GET";
            req.Timeout = req.Timeout * 3;

            WebResponse res = req.GetResponse();
            CsvReader rdr = new CsvReader(new StreamReader(res.GetResponseStream()), true);


            while (rdr.ReadNextRecord())
            {
                dr = adrdt.NewRow();
                dr["BBRGUID"] = rdr["id"];
                // The "0" prefix lets an empty field parse as 0. For example, "" becomes "0" and
                // then 0, and "1234" becomes "01234" and then 1234. A non-numeric field throws,
                // and nothing here catches it.
                dr["KOMEJD"] = int.Parse("0" + rdr["esrejendomsnr"]);
                // The field text is stored into an int column, and the DataRow converts it on
                // assignment.
                dr["VEJKODE"] = rdr["vejkode"];
                dr["HUSNR"] = rdr["husnr"];
                dr["VEJNAVN"] = rdr["vejnavn"];
                dr["ETAGE"] = rdr["etage"];
                // The header name contains a non-ASCII letter and must match the CSV header
                // exactly for the field to be found.
                dr["DOER"] = rdr["dør"];

                adrdt.Rows.Add(dr);
            }

            rdr.Dispose();
            res.Close();
            return adrdt.Rows.Count;
        }

        /// <summary>
        /// Sends the same request and builds the same table as EnhedsAdr, statement for statement.
        /// A change made to one of the two does not reach the other.
        /// </summary>
        public static int Adresse(DataSet ds, string aadr_id)
        {
            if (ds == null)
            {
                ds = new DataSet();
            }
            if (ds.Tables.IndexOf("adr") >= 0) //Remve
            {
                ds.Tables.Remove("adr");
            }

            DataTable adrdt = ds.Tables.Add("adr");
            DataRow dr=null;

            adrdt.Columns.Add(new DataColumn("BBRGUID", typeof(string)));
            adrdt.Columns.Add(new DataColumn("KOMEJD", typeof(int)));
            adrdt.Columns.Add(new DataColumn("VEJKODE", typeof(int)));
            adrdt.Columns.Add(new DataColumn("HUSNR", typeof(string)));
            adrdt.Columns.Add(new DataColumn("KILDE", typeof(string)));
            adrdt.Columns.Add(new DataColumn("VEJNAVN", typeof(string)));
            adrdt.Columns.Add(new DataColumn("ETAGE", typeof(string)));
            adrdt.Columns.Add(new DataColumn("DOER", typeof(string)));

            string r = "http://dawa.aws.dk/adresser?format=csv&adgangsadresseid=" + aadr_id;

            WebRequest req = HttpWebRequest.Create(r);
            req.ContentType = "application/x-www-form-urlencoded;charset= ISO-8859-1";
            req.Method = "GET";
            req.Timeout = req.Timeout * 3;

            WebResponse res = req.GetResponse();
            CsvReader rdr = new CsvReader(new StreamReader(res.GetResponseStream()), true);


            while (rdr.ReadNextRecord())
            {
                dr = adrdt.NewRow();
                dr["BBRGUID"] = rdr["id"];
                dr["KOMEJD"] = int.Parse("0" + rdr["esrejendomsnr"]);
                dr["VEJKODE"] = rdr["vejkode"];
                dr["HUSNR"] = rdr["husnr"];
                dr["VEJNAVN"] = rdr["vejnavn"];
                dr["ETAGE"] = rdr["etage"];
                dr["DOER"] = rdr["dør"];

                adrdt.Rows.Add(dr);
            }

            rdr.Dispose();
            res.Close();
            return adrdt.Rows.Count;
        }

        /// <summary>
        /// Fetches one unit address by id as JSON and returns the first JSON object, deserialized
        /// into DawaAAD2. It returns null when the body holds no object or when anything throws. On
        /// an exception msg is called, so msg must not be null. The timeout of 72000000 ms is 20
        /// hours.
        /// </summary>
        public static DawaAAD2 GetAdresseEnh(string adr_uuid,Action<string> msg)
        {
            try
            {
                WebRequest req = HttpWebRequest.Create("http://dawa.aws.dk/adresser/" + adr_uuid);
                req.Timeout = 72000000;

                // Returning from inside the using block disposes the reader. JObject.Load reads
                // the whole object that starts at the current token, nested parts included.
                using (JsonTextReader jtr = new JsonTextReader(new StreamReader(req.GetResponse().GetResponseStream())))
                {
                    while (jtr.Read())
                    {
                        if (jtr.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                        {
                            JObject jsonOb = JObject.Load(jtr);
                            return jsonOb.ToObject<DawaAAD2>();

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                msg("Fejl " + ex.Message);

            }
            return null;


        }

        /// <summary>
        /// Works like GetAdresseEnh, but asks for an access address by id. The result is
        /// deserialized into the same DawaAAD2 type.
        /// </summary>
        public static DawaAAD2 GetAdresseAAD(string adr_uuid, Action<string> msg)
        {
            try
            {
                WebRequest req = HttpWebRequest.Create("http://dawa.aws.dk/adgangsadresser/" + adr_uuid);
                req.Timeout = 72000000;

                using (JsonTextReader jtr = new JsonTextReader(new StreamReader(req.GetResponse().GetResponseStream())))
                {
                    while (jtr.Read())
                    {
                        if (jtr.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                        {
                            JObject jsonOb = JObject.Load(jtr);
                            return jsonOb.ToObject<DawaAAD2>();

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                msg("Fejl " + ex.Message);

            }
            return null;


        }
        /// <summary>
        /// Loads the access addresses of one municipality into a rebuilt "adr" table, and any
        /// deletions into a rebuilt "slet" table. It does a full CSV download when sekvensnummer is
        /// 0 or more than 100000 behind the latest number. Otherwise it applies change events. It
        /// returns the row count, or -1 on error. senesteNummer and senesteDato receive the
        /// service's latest sequence point. msg is called without a null check and must not be
        /// null.
        /// </summary>
        public static int GetAdr(DataSet ds, long komnr, string vejkode, string ABU, long sekvensnummer, int getStatus3, ref long senesteNummer, ref DateTime senesteDato, ref bool fullSet, Action<String> msg)
        {
            long gseq = 0;
            string debug = "";

            try
            {
                // "vej" is optional. When it is absent, vejdt stays null and the street-name and
                // postal-district fill-ins below are skipped.
                DataTable vejdt = null;
                if (ds.Tables.IndexOf("vej") >= 0)
                {
                    vejdt = ds.Tables["vej"];
                }
                // "adr" always starts empty. In event mode it therefore holds only the addresses
                // that changed in the requested range, not a merge with earlier results.
                if (ds.Tables.IndexOf("adr") >= 0) //Remve
                {
                    ds.Tables.Remove("adr");
                }

                DataTable adrdt = ds.Tables.Add("adr");
                DataRow dr = null;

                adrdt.Columns.Add(new DataColumn("BBRGUID", typeof(string)));
                adrdt.Columns.Add(new DataColumn("KOMEJD", typeof(int)));
                adrdt.Columns.Add(new DataColumn("VEJKODE", typeof(int)));
                adrdt.Columns.Add(new DataColumn("HUSNR", typeof(string)));
                adrdt.Columns.Add(new DataColumn("KILDE", typeof(string)));
                adrdt.Columns.Add(new DataColumn("TSTAND", typeof(string)));
                adrdt.Columns.Add(new DataColumn("XYDATO",typeof(DateTime)));
                adrdt.Columns.Add(new DataColumn("X", typeof(double)));
                adrdt.Columns.Add(new DataColumn("Y", typeof(double)));
                adrdt.Columns.Add(new DataColumn("POST"));
                adrdt.Columns.Add(new DataColumn("SAGSDATO", typeof(DateTime)));
                adrdt.Columns.Add(new DataColumn("RETN", typeof(double)));
                adrdt.Columns.Add(new DataColumn("ABU", typeof(string)));
                adrdt.Columns.Add(new DataColumn("VEJNAVN", typeof(string)));
                adrdt.Columns.Add(new DataColumn("BYNAVN", typeof(string)));
                adrdt.Columns.Add(new DataColumn("FORELOBIG", typeof(bool)));
                adrdt.Columns.Add(new DataColumn("MAT", typeof(string)));
                adrdt.Columns.Add(new DataColumn("STATUS", typeof(string)));
                adrdt.Columns.Add(new DataColumn("OPERATION", typeof(string)));

                // "slet" is also rebuilt on every call. Only event-mode delete events add rows to
                // it, so after a full download it is empty.
                if (ds.Tables.IndexOf("slet") >= 0)
                {
                    ds.Tables.Remove("slet");
                }

                DataTable sletAdrdt = ds.Tables.Add("slet");
                sletAdrdt.Columns.Add("BBRGUID",typeof(string));
                sletAdrdt.Columns.Add("VEJKODE", typeof(int));
                sletAdrdt.Columns.Add("VEJNAVN", typeof(string));
                sletAdrdt.Columns.Add("HUSNR", typeof(string));

                //Hent seneste sekvens nummer

                string r = "http://dawa.aws.dk/replikering/senestesekvensnummer?format=csv";

                WebRequest req = HttpWebRequest.Create(r);
                req.ContentType = "application/x-www-form-urlencoded;charset= ISO-8859-1";
                req.Method = "GET";
                // This is 5000000 ms, set directly rather than scaled from the default.
                req.Timeout = 5000000;

                WebResponse rsp = req.GetResponse();

                CsvReader rdr = new CsvReader(new StreamReader(rsp.GetResponseStream()), true);

                // senesteNummer and senesteDato are written only when a record comes back.
                // Otherwise they keep the caller's values. A sequence number that fails to parse
                // throws, and the outer catch turns that into -1.
                if (rdr.ReadNextRecord()) //Der skal kun findes 1
                {
                    senesteNummer = long.Parse(rdr["sekvensnummer"]);
                    DateTime.TryParse(rdr["tidspunkt"],out senesteDato);
                    msg("Aktuelt opdaterings-sekvens nummer " + senesteNummer);
                }


                rdr.Dispose();
                rsp.Close();
                // The message is shown only when a previous number exists, but the test that
                // follows covers 0 as well. For example, 5000 against a latest number of 120000 is
                // a gap of 115000, which triggers the full download. 5000 against 6000 reads
                // events instead.
                if (senesteNummer - sekvensnummer > 100000 && sekvensnummer > 0)
                {
                    msg("Henter ALLE adresser da sekvensinterval er stort, af hensyn til hastigheden.");
                }

                // Hvis det nye sekvensnr er mere end 100.000 over eller hvis det er 0, henter vi det hele
                if (sekvensnummer == 0 || senesteNummer - sekvensnummer > 100000)
                {
                    // gseq 1 marks full mode in the error message. fullSet is only ever set to
                    // true, never back to false, so the caller must reset it before each call.
                    gseq = 1;
                    fullSet = true;

                    msg("Henter alle adresser");
                    r = "http://dawa.aws.dk/adgangsadresser?format=csv&srid=25832&kommunekode=" + komnr.ToString("0000");
                    req = HttpWebRequest.Create(r);

                    WebResponse res = req.GetResponse();
                    rdr = new CsvReader(new StreamReader(res.GetResponseStream()), true);

                        while (rdr.ReadNextRecord())
                    {

                        // In full mode, only status "3" is skipped, and only when getStatus3 is 0.
                        // Any other status is kept. Event mode is stricter and keeps only status
                        // "1".
                        if (rdr["status"]!="3" || getStatus3!=0)
                        {

                            dr = adrdt.NewRow();
                            dr["BBRGUID"] = rdr["id"];
                            
                            // Prefixing "0" makes an empty street code parse as 0.
                            dr["VEJKODE"] = int.Parse("0" + rdr["vejkode"]);
                            dr["HUSNR"] = rdr["husnr"];
                            dr["ABU"] = rdr["nøjagtighed"];
                            // Coordinates, source, technical standard and point date are filled
                            // only for accuracy "A" or "B". For other values those columns stay
                            // DBNull.
                            if (dr["ABU"].ToString()== "A" || dr["ABU"].ToString() == "B")
                            {
                                dr["X"] = MyParse(rdr["etrs89koordinat_øst"]);
                                dr["Y"] = MyParse(rdr["etrs89koordinat_nord"]);
                                dr["KILDE"] = rdr["kilde"];
                                dr["TSTAND"] = rdr["tekniskstandard"];
                                dr["XYDATO"] = rdr["adressepunktændringsdato"];
                            }
                            // The postal number and the postal name are joined with no separator
                            // between them.
                            dr["POST"] = rdr["postnr"]+rdr["postnrnavn"];
                            dr["SAGSDATO"] = rdr["ændret"];
                            // The text direction goes through MyParse and then grad2deg. An empty
                            // field gives MyParse 0, and grad2deg(0) gives 180.
                            dr["RETN"] = grad2deg(MyParse(rdr["tekstretning"]));
                            dr["VEJNAVN"] = rdr["vejnavn"];
                            
                            dr["BYNAVN"] = rdr["supplerendebynavn"].ToString()??"";
                            // "vejnavn" and "vejkode" resolve case-insensitively to VEJNAVN and
                            // VEJKODE. The filter becomes, for example, "vejkode=123", and the
                            // first matching "vej" row supplies the name. "vej" can hold several
                            // rows per street code, one per postal code.
                            if (dr["vejnavn"].ToString()=="" && vejdt!=null)
                            {
                                if (dr["vejkode"].ToString().Length>0)
                                {
                                    DataRow[] vejRow = vejdt.Select("vejkode=" + dr["vejkode"]);
                                    if (vejRow.Length > 0)
                                    {
                                        dr["VEJNAVN"] = vejRow[0]["vejnavn"].ToString();
                                    }
                                }
                            }

                            dr["KOMEJD"]= int.Parse("0" + rdr["esrejendomsnr"]);
                            dr["MAT"] = rdr["ejerlavkode"] + " " + rdr["matrikelnr"];
                            dr["STATUS"] = rdr["status"];

                            // An empty ABU keeps every row. Otherwise the row's accuracy text must
                            // occur in ABU, so "AB" keeps A and B rows. An empty accuracy value
                            // also passes, because IndexOf("") returns 0.
                            if ((ABU.Length == 0 || ABU.IndexOf(dr["ABU"].ToString()) >= 0))
                            {
                                adrdt.Rows.Add(dr);
                                // Progress is reported every 2000 added rows, and once more after
                                // the loop with the final count.
                                if (adrdt.Rows.Count % 2000 == 0)
                                {
                                    msg("Hentet " + adrdt.Rows.Count);
                                }
                                

                            }

                        }
                        
                    }

                    rdr.Dispose();
                    msg("Hentet " + adrdt.Rows.Count);
                }
                else
                {
           
                    msg("Henter i sekvensinterval " + sekvensnummer + " - " + senesteNummer);
                    // With both numbers positive, the range starts 10 below the caller's number.
                    // For example, 5000 and 6000 request 4990 through 6000. Because updates below
                    // are keyed on BBRGUID, a repeated event for the same id touches the same row.
                    // When either number is not positive, the request asks for the state at
                    // senesteNummer instead.
                    if (senesteNummer > 0 && sekvensnummer > 0)
                    {
                        r = "http://dawa.aws.dk/replikering/adgangsadresser/haendelser?sekvensnummerfra=" + (sekvensnummer-10) + "&sekvensnummertil=" + senesteNummer;
                    }
                    else
                    {
                        r = "http://dawa.aws.dk/replikering/adgangsadresser?sekvensnummer=" + senesteNummer;
                    }
                    req = HttpWebRequest.Create(r);
                    // This is 72000000 ms, which is 20 hours, to allow long event streams.
                    req.Timeout = 72000000;
                    WebResponse res = req.GetResponse();
                    StreamReader sr = new StreamReader(res.GetResponseStream());
                    debug = "Start json";
                    using (JsonTextReader jtr = new JsonTextReader(sr))
                    {
                        while (jtr.Read())
                        {
                            // JObject.Load consumes each event object whole, nested data included.
                            // The next StartObject the loop sees is therefore the next event in
                            // the array.
                            if (jtr.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                            {
                                debug = "Get json obj";
                                JObject jsonOb = JObject.Load(jtr);
                                debug = "Parse json obj";
                                DawaAADSek aadsek = jsonOb.ToObject<DawaAADSek>();
                                debug = "Hent nr fra json obj";
                                // gseq keeps the last event number read, so the error message at
                                // the end points to the event being handled when something failed.
                                gseq = long.Parse(aadsek.sekvensnummer);
                                // Events for other municipalities are still parsed but skipped.
                                // The comparison uses the code padded to four digits, as the
                                // service sends it.
                                if (aadsek.data.kommunekode == komnr.ToString("0000"))
                                {
                                    debug = "Fandt json obj til " + komnr;

                                    if (aadsek.operation == "delete")
                                    {
                                        // Single quotes are doubled so the id stays one literal
                                        // inside the Select filter. For example, O'X becomes
                                        // 'O''X', and a null id becomes ''.
                                        DataRow[] rows = adrdt.Select("BBRGUID='" + (aadsek.data.id ?? "").Replace("'", "''") + "'");
                                        //Adresserne skal slettes
                                        if (rows.Length > 0)
                                        {
                                            adrdt.Rows.Remove(rows[0]);
                                        }
                                        // Every delete event is recorded in "slet", whether or not
                                        // the address had been added to "adr" earlier in the same
                                        // stream.
                                        dr = sletAdrdt.NewRow();
                                        dr["BBRGUID"] = aadsek.data.id;
                                        dr["VEJKODE"] = aadsek.data.vejkode;
                                        dr["VEJNAVN"] = aadsek.data.vejnavn;
                                        dr["HUSNR"] = aadsek.data.husnr;
                                        sletAdrdt.Rows.Add(dr);
                                    }
                                    else
                                    {
                                        if (aadsek.operation != "delete")
                                        {
                                            // An insert or update is applied only for status
                                            // exactly "1", unless getStatus3 is non-zero.
                                            if (aadsek.data.status == "1" || getStatus3 != 0)
                                            {
                                                //Adresserne skal indsættes
                                                DataRow[] rows = adrdt.Select("BBRGUID='" + (aadsek.data.id ?? "").Replace("'", "''") + "'");
                                                // This works as an upsert keyed on BBRGUID. An
                                                // existing row is changed in place. A new row stays
                                                // detached until the ABU check further down, so
                                                // updates to existing rows are not checked against
                                                // ABU.
                                                if (rows.Length == 0)
                                                {
                                                    dr = adrdt.NewRow();
                                                }
                                                else
                                                {
                                                    dr = rows[0];
                                                }
                                                dr["BBRGUID"] = aadsek.data.id;
                                                // A null property number leaves KOMEJD as it was. A
                                                // row without one is then picked up by GetMat after
                                                // the stream.
                                                if (aadsek.data.esrejendomsnr != null)
                                                {
                                                    dr["KOMEJD"] = aadsek.data.esrejendomsnr;
                                                }
                                                dr["VEJKODE"] = aadsek.data.vejkode;
                                                dr["HUSNR"] = aadsek.data.husnr;
                                                dr["BYNAVN"] = aadsek.data.supplerendebynavn??"";
                                                dr["ABU"] = aadsek.data.nøjagtighed;
                                                if (aadsek.data.nøjagtighed == "A" || aadsek.data.nøjagtighed == "B")
                                                {
                                                    dr["KILDE"] = aadsek.data.kilde;
                                                    dr["TSTAND"] = aadsek.data.tekniskstandard;
                                                    if (aadsek.data.adressepunktændringsdato.HasValue)
                                                    {
                                                        dr["XYDATO"] = aadsek.data.adressepunktændringsdato;
                                                    }
                                                    dr["X"] = MyParse(aadsek.data.etrs89koordinat_øst);
                                                    dr["Y"] = MyParse(aadsek.data.etrs89koordinat_nord);
                                                }
                                                // When the postal name is empty, POST is just the
                                                // four-digit number. The "vej" lookup then appends a
                                                // district. For example, "8000" runs
                                                // Select("POSTNR=8000") and becomes "8000" followed
                                                // by that row's POSTDIST. Any error in the lookup is
                                                // swallowed and leaves POST as built.
                                                dr["POST"] = aadsek.data.postnr + aadsek.data.postnrnavn;
                                                try
                                                {

                                                    if (dr["POST"].ToString().Length == 4 && vejdt != null)
                                                    {
                                                        DataRow[] posradr = vejdt.Select("POSTNR=" + dr["POST"].ToString());
                                                        if (posradr.Length > 0)
                                                        {
                                                            dr["POST"] = posradr[0]["POSTNR"].ToString() + posradr[0]["POSTDIST"].ToString();
                                                        }
                                                    }
                                                }
                                                catch { }
                                                try
                                                {
                                                    // A date is stored only when ændret has a value that
                                                    // also parses as a date. Any exception raised in
                                                    // this block is swallowed, and the row keeps going.
                                                    if (aadsek.data.ændret.HasValue)
                                                    {
                                                        DateTime testDate = DateTime.Now;
                                                        if (DateTime.TryParse(aadsek.data.ændret.ToString(), out testDate))
                                                            dr["SAGSDATO"] = aadsek.data.ændret;
                                                        else
                                                            dr["SAGSDATO"] = "";
                                                    }
                                                    else
                                                    {
                                                        dr["SAGSDATO"] = "";
                                                    }

                                                }
                                                catch
                                                {
                                                }
                                                // This is the same conversion as in full mode: an
                                                // empty direction gives 180.
                                                dr["RETN"] = grad2deg(MyParse(aadsek.data.tekstretning));
                                                dr["VEJNAVN"] = aadsek.data.vejnavn;

                                                try
                                                {
                                                    // This is the same "vej" fallback as in full mode,
                                                    // with errors swallowed so that a failed lookup does
                                                    // not abort the event.
                                                    if (dr["vejnavn"].ToString() == "" && vejdt != null )
                                                    {
                                                        if (dr["vejkode"].ToString().Length>0)
                                                        {
                                                            DataRow[] vejRow = vejdt.Select("VEJKODE=" + dr["vejkode"].ToString());
                                                            if (vejRow.Length > 0)
                                                            {
                                                                dr["VEJNAVN"] = vejRow[0]["vejnavn"].ToString();
                                                            }
                                                        }
                                                    }
                                                }
                                                catch { }
                                                dr["MAT"] = aadsek.data.ejerlavkode + " " + aadsek.data.matrikelnr;
                                                dr["STATUS"] = aadsek.data.status;
                                                // OPERATION is filled only in event mode. Rows from
                                                // a full download leave it DBNull.
                                                dr["OPERATION"] = aadsek.operation;

                                                if (rows.Length == 0)
                                                {
                                                    if ((ABU.Length == 0 || ABU.IndexOf(dr["ABU"].ToString()) >= 0))
                                                    {
                                                        adrdt.Rows.Add(dr);
                                                    }

                                                }
                                                // The check runs on every applied event. An update
                                                // that does not change the count can therefore
                                                // repeat the same progress message.
                                                if (adrdt.Rows.Count % 100 == 0)
                                                {
                                                    msg("Hentet " + adrdt.Rows.Count);
                                                }
                                            }
                                        }

                                    }
                                }

                            }
                        }
                    }
                    debug = "GetMat";
                    // This step runs only in event mode. A full download already takes MAT and
                    // KOMEJD from the CSV.
                    GetMat(adrdt);
                    msg("Hentet " + adrdt.Rows.Count);

                }

                // Callers can tell the outcomes apart: -1 means an error, 0 means no matching
                // addresses, and a positive number is the row count.
                return adrdt.Rows.Count;
            }
            catch (Exception ex)
            {
                // The message carries the last reached stage and the last event sequence number,
                // which helps locate where a long stream failed.
                msg("Fejl i AWS.GetAdr (" + debug + " " + gseq + ") " + ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Fills parcel data row by row. Each qualifying row costs one synchronous CSV request by
        /// its BBRGUID. KOMEJD and MAT are taken from the service's jordstykke fields. Request and
        /// parse exceptions are not caught here. They reach GetAdr's catch, which ends the whole
        /// call with -1.
        /// </summary>
        private static void GetMat(DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                // This only fetches for rows where MAT (a single space when the event had no
                // parcel) or KOMEJD is empty, so rows that are already complete cost no request.
                if (row["mat"].ToString().Trim() == "" || row["komejd"].ToString() == "")
                {
                    String h = "http://dawa.aws.dk/adgangsadresser/?format=csv&id=" + row["bbrguid"];
                    WebRequest hreq = HttpWebRequest.Create(h);
                    hreq.ContentType = "application/x-www-form-urlencoded;charset= ISO-8859-1";
                    hreq.Method = "GET";
                    hreq.Timeout = hreq.Timeout * 3;
                    WebResponse hres = hreq.GetResponse();
                    CsvReader hrdr = new CsvReader(new StreamReader(hres.GetResponseStream()), true);
                    if (hrdr.ReadNextRecord())
                    {
                        // The "0" prefix makes an empty property number store 0. A KOMEJD of 0 is
                        // not empty, so that row will not trigger another request on a later pass.
                        row["KOMEJD"] = int.Parse("0" + hrdr["jordstykke_esrejendomsnr"]);
                        row["MAT"] = hrdr["jordstykke_ejerlavkode"] + " " + hrdr["jordstykke_matrikelnr"];
                    }
                    hres.Close();
                    hrdr.Dispose();


                }

            }
        }

        /// <summary>
        /// Asks for the change events between two dates and returns the smallest sequence number
        /// among them, or 0 when there are none. Exceptions from the request are not caught here.
        /// </summary>
        public static Int64 GetSekvens(DateTime dt)
        {

            long nummer = 0;
            long mindste = 0;

            // Only the date part is sent. The window runs from day D of dt through D plus two
            // days, whatever the time of day in dt.
            String r = "http://dawa.aws.dk/replikering/adgangsadresser/haendelser?tidspunktfra=" + dt.ToString("yyyy-MM-dd") + "&tidspunkttil=" + dt.AddDays(2).ToString("yyyy-MM-dd");
            WebRequest req = HttpWebRequest.Create(r);
            req.Timeout = 72000000;

            using (JsonTextReader jtr = new JsonTextReader(new StreamReader(req.GetResponse().GetResponseStream())))
            {
                while (jtr.Read())
                {
                    if (jtr.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                    {
                        JObject jsonOb = JObject.Load(jtr);
                        DawaAADSek aadsek = jsonOb.ToObject<DawaAADSek>();
                        nummer = long.Parse(aadsek.sekvensnummer);
                        // 0 serves as "nothing seen yet". For example, events numbered 5200, 5100
                        // and 5300 leave mindste at 5100.
                        if (nummer < mindste || mindste == 0)
                        {
                            mindste = nummer;
                        }
                    }
                }
            }
            return mindste;

        }


        /// <summary>
        /// Pulls the first number out of free text. It skips leading characters that are not
        /// digits, commas, dots or minus signs, then cuts at the first character outside that set.
        /// For example, " abc-3.2x" gives li 4, then "-3.2x", then "-3.2", then -3.2. The empty
        /// string returns 0. Text with no numeric characters is cut to "", which fails to parse and
        /// returns 0.
        /// </summary>
        private static double MyParse(String s)
        {
            if (s == "") return 0;
            try
            {
                
                string st = s;
                string numberChars = "0123456789,.-";
                int li = st.IndexOfAny(numberChars.ToCharArray());
                if (li > 0)
                {
                    st = st.Substring(li);
                }
                st = st.Trim();
                for (int i = 0; i < st.Length; i++)
                {
                    if (numberChars.IndexOf(st.Substring(i, 1)) < 0)
                    {
                        st = st.Substring(0, i);
                        break;
                    }

                }
                // The decimal separator of the current culture is detected by formatting 0.5. If
                // the result contains a comma, dots are turned into commas. Otherwise commas are
                // turned into dots. For example, "12.5" under a comma culture becomes "12,5",
                // which parses to 12.5.
                double ret = 0.5;
                if (ret.ToString().IndexOf(',') > 0)
                {
                    ret = double.Parse(st.Replace(".", ","));
                }
                else
                {
                    ret = double.Parse(st.Replace(",","."));
                }
                return ret;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Converts a direction on a 400-unit circle to degrees, with the sense reversed and the
        /// origin shifted by 200 units. The result lies in the range 0 to 360 inclusive. For
        /// example, 100 gives 90, 0 gives 180, and 300 gives -90, which wraps to 270. An input of
        /// -200 gives exactly 360, which the second loop leaves unchanged.
        /// </summary>
        public static double grad2deg(double r)
        {
            double rr = r * -1;
            rr = (rr + 200) * 360 / 400;
            while (rr< 0)
            {
                rr = rr + 360;
            }
            while (rr > 360)
            {
                rr = rr - 360;
            }
            return rr;


        }


    }
}
