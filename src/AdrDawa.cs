/*
 * Plain data classes with public fields and no logic hold nested address records. DawaAdr2 wraps a
 * DawaAAD2, which holds code–name pairs, postal data and two DawaPunkt points. DawaVejSek and
 * DawaAADSek pair one record with operation, tidspunkt and sekvensnummer text.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using LumenWorks.Framework.IO.Csv;

namespace AdrDawa {
public class DawaPunkt
{
public string id;
/// <summary>
/// Coordinates are kept as text, and the array type fixes no count, so callers must parse and check
/// the length themselves.
/// </summary>
public string[] koordinater;
public String højde;
public String nøjagtighed;
public String kilde;
public String tekniskstandard;
public String tekstretning;
/// <summary>
/// This is non-nullable, so when it is never set it stays at DateTime.MinValue, unlike the nullable
/// dates in DawaAAD.
/// </summary>
public DateTime ændret;
}
public class DawaEjerlav
{
}
public class DawaAutocompleteAdr
{
	public string id;
	public string vejnavn;
	public string husnr;
	public string postnr;
}
public class DawaFindAdr
{
	public string tekst;
	public DawaAutocompleteAdr adresse;
}
public class DawaAAD
{
	public String id;
	public String kvh;
	public String status;
	public String kommunekode;
	/// <summary>
	/// Unlike the other codes this is numeric, so a text code such as "0042" can only be stored as
	/// 42 and loses its leading zeros.
	/// </summary>
	public Int32 vejkode;
	public String vejnavn;
	public String husnr;
	public String supplerendebynavn;
	public String postnr;
	public String postnrnavn;
	public String oprettet;
	/// <summary>
	/// Nullable, so an unset date reads as null rather than DateTime.MinValue.
	/// </summary>
	public DateTime? ændret;
	public DateTime? ikrafttrædelsesdato;
	public String ejerlavkode;
	public String matrikelnr;
	public String esrejendomsnr;
	public String etrs89koordinat_øst;
	public String etrs89koordinat_nord;
	public String nøjagtighed;
	public String kilde;
	public String tekniskstandard;
	public String tekstretning;
	public DateTime? adressepunktændringsdato;
	public DawaPunkt adgangspunkt;
}
public class DawaAAD2
{
	public String id;
	public String kvhx;
	public String status;
	public DawaKodeNavn vejstykke;
	public String husnr;
	public String supplerendebynavn;
	public DawaPost postnummer;
	public String stormodtagerpostnummer;
	public DawaKodeNavn kommune;
	public DawaEjerlav ejerlav;
	public String esrejendomsnr;
	public String matrikelnr;
	public DawaPunkt adgangspunkt;
	public DawaPunkt vejpunkt;
}
/// <summary>
/// Etage and dør sit here, while street, house number and points live in the nested adgangsadresse.
/// </summary>
public class DawaAdr2
{
	public String id;
	public String kvhx;
	public String status;
	public String etage;
	public String dør;
	public String adressebetegnelse;
	public DawaAAD2 adgangsadresse;
}

public class DawaAdr
{
	public String id;
	public String status;
	public DawaKodeNavn vejstykke;
	public String husnr;
	public DawaPost postnummer;
	public DawaKodeNavn ejerlav;
	public String esrejendomsnr;
	public String matrikelnr;
	public DawaPunkt adgangspunkt;
}
public class DawaKodeNavn
{	public string kode;
	public string navn;
}
public class DawaVej
{	
	public string navn;
	public string kode;
	public DawaPost[] postnumre;
}
public class DawaJordstykke
{
	public DawaKodeNavn ejerlav;
	public string matrikelnr;
	public string esrejendomsnr;
}
public class DawaPost
{
	public string navn;
	public string nr;
}
/// <summary>
/// sekvensnummer and tidspunkt are strings, so numeric or time ordering needs parsing first.
/// </summary>
public class DawaVejSek
{
	public string operation;
	public string tidspunkt;
	public string sekvensnummer;
	public DawaVej data;
}
public class DawaAADSek
{
	public string operation;
	public string tidspunkt;
	public string sekvensnummer;
	public DawaAAD data;
}
}
