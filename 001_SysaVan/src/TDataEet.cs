using System;

namespace SysaVan
{
    /// <summary>
    /// Plain field bag with no constructor or validation: every string starts null, every number
    /// zero and every DateTime at DateTime.MinValue until a caller assigns it.
    /// </summary>
    public class TDataEet
    {
        public string uuid_zpravy;              // Unique zprávy
        public DateTime dat_odesl;              // Čas odeslání požadavku na server

        /// <summary>
        /// Flags are int, not bool, so any value besides 0 and 1 can be stored here and is not
        /// rejected by this class.
        /// </summary>
        public int prvni_zaslani;               // Příznak prvního odeslání
        public int overeni;                     // Příznak ověřování účtenek

        public string dic_popl;                 // DIČ poplatníka
        public string dic_poverujiciho;         // DIČ pověřujícího poplatníka
        public int id_provoz;                   // Identifikace provozovny
        public string id_pokl;                  // Identifikace pokladního zařízení

        public string porad_cis;                // Pořadové číslo účtenky
        public DateTime dat_trzby;              // Datum a čas tržby
        /// <summary>
        /// The amounts are double, so a total summed from the rate fields can differ from
        /// celk_trzba by rounding; compare with a tolerance rather than exact equality.
        /// </summary>
        public double celk_trzba;               // Celková částka tržby

        public double zakl_nepodl_dph;
        public double zakl_dan1;                // Celkový základ daně se základní sazbou
        public double dan1;                     // Celková daň se základní sazbou
        public double zakl_dan2;                // Celkový základ daně se první sníženou sazbou
        public double dan2;                     // Celková daň s první sníženou sazbou
        public double zakl_dan3;                // Celkový základ daně s druhou sníženou sazbou
        public double dan3;                     // Celková daň s druhou sníženou sazbou
        public double cest_sluz;
        public double pouzit_zboz1;
        public double pouzit_zboz2;
        public double pouzit_zboz3;
        public double urceno_cerp_zuct;
        public double cerp_zuct;
        public int rezim;

        public string pkp;                      // Podpisový kód poplatníka
        public string bkp;                      // Bezpečnostní kód poplatníka

        /// <summary>
        /// The flags b01 to b27 are stored without any range check.
        /// </summary>
        public int b01;
        public int b02;
        public int b03;
        public int b04;
        public int b05;
        public int b06;
        public int b07;
        public int b08;
        public int b09;
        public int b10;
        public int b11;
        public int b12;
        public int b13;
        public int b14;
        public int b15;
        public int b16;
        public int b17;
        public int b18;
        public int b19;
        public int b20;
        public int b21;
        public int b22;
        public int b23;
        public int b24;
        public int b25;
        public int b26;
        public int b27;
    }
}
