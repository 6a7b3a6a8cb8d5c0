/*
 * Plain mutable record of one swipe: employee fields from the zaposleni query, the swipe date and
 * time, and values taken from the device record. DataManager.proccessData fills it, broadcasts it
 * to SignalR clients and writes it to the log table. Every field except Datum and Vreme is a
 * string.
 */
using System;

namespace RVServerService
{
    public class Employee
    {
        private string _brKartice;
        public string BrKartice
        {
            get { return _brKartice; }
            set { _brKartice = value; }
        }
        private string _ime;
        public string Ime
        {
            get { return _ime; }
            set { _ime = value; }
        }
        private string _prezime;
        public string Prezime
        {
            get { return _prezime; }
            set { _prezime = value; }
        }
        private string _sektor;
        public string Sektor
        {
            get { return _sektor; }
            set { _sektor = value; }
        }
        private string _BrKarticeINT;
        public string BrKarticeInt
        {
            get { return _BrKarticeINT; }
            set { _BrKarticeINT = value; }
        }
        private string _status;
        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        private DateTime _datum;

        /// <summary>
        /// Only the date part is used; the time of day comes from Vreme.
        /// </summary>
        public DateTime Datum
        {
            get { return _datum; }
            set { _datum = value; }
        }
        private DateTime _vreme;

        /// <summary>
        /// Only the time of day is used; the date part is whatever the parse produced.
        /// </summary>
        public DateTime Vreme
        {
            get { return _vreme; }
            set { _vreme = value; }
        }
        private string _BrCitaca;
        public string BrCitaca
        {
            get { return _BrCitaca; }
            set { _BrCitaca = value; }
        }

        private string _ui;

        /// <summary>
        /// "0" or "1" as set by proccessData; BrCitaca holds the same value.
        /// </summary>
        public string Ui
        {
            get { return _ui; }
            set { _ui = value; }
        }

        private string _IDRadnika;

        public string IdRadnika
        {
            get { return _IDRadnika; }
            set { _IDRadnika = value; }
        }
        private string _rb;

        /// <summary>
        /// Raw id string from the device record, unlike IdRadnika, which is read from the database.
        /// </summary>
        public string Rb
        {
            get { return _rb; }
            set { _rb = value; }
        }





    }
}
