/*
 * Builds one sale record in a TDataEet object and prints each field it set to the console as a
 * "name = value" line.
 */
using System;

namespace SysaVan.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // One sale: 121 CZK with the basic rate, 100 base and 21 tax.
            TDataEet data = new TDataEet();
            // A fresh GUID is made on every run, so this line of output differs between runs.
            data.uuid_zpravy = Guid.NewGuid().ToString();
            data.dat_odesl = DateTime.Now;
            data.prvni_zaslani = 1;
            data.dic_popl = "CZ1212121218";
            data.id_provoz = 273;
            data.id_pokl = "Q-126-R";
            data.porad_cis = "0/6460/ZQ42";
            // The sale time reuses the send time, so both dates print the same value.
            data.dat_trzby = data.dat_odesl;
            data.celk_trzba = 121.00;
            data.zakl_dan1 = 100.00;
            data.dan1 = 21.00;

            Console.WriteLine("uuid_zpravy = " + data.uuid_zpravy);
            // The "s" format prints a sortable date and time such as 2024-05-01T14:03:09, with no
            // fractions or time zone.
            Console.WriteLine("dat_odesl = " + data.dat_odesl.ToString("s"));
            Console.WriteLine("prvni_zaslani = " + data.prvni_zaslani);
            Console.WriteLine("dic_popl = " + data.dic_popl);
            Console.WriteLine("id_provoz = " + data.id_provoz);
            Console.WriteLine("id_pokl = " + data.id_pokl);
            Console.WriteLine("porad_cis = " + data.porad_cis);
            Console.WriteLine("dat_trzby = " + data.dat_trzby.ToString("s"));
            // "0.00" always prints two decimals, so 121 becomes "121.00", using the current
            // culture's decimal separator.
            Console.WriteLine("celk_trzba = " + data.celk_trzba.ToString("0.00"));
            Console.WriteLine("zakl_dan1 = " + data.zakl_dan1.ToString("0.00"));
            Console.WriteLine("dan1 = " + data.dan1.ToString("0.00"));
        }
    }
}
