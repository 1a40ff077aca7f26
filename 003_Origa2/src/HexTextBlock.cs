/*
 * Holds a row of 16 HexValue cells and exposes each one as a hex-text property, Value0 to Value15,
 * plus the whole row as a byte array. The text setters go through Set, which parses hexadecimal,
 * stores the byte and its normalized two-digit text, and ignores input that fails to parse. None
 * of the setters here raises PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Origa2
{
    public class HexTextBlock: INotifyPropertyChanged
    {
        HexValue[] content;

        public event PropertyChangedEventHandler PropertyChanged;

        public HexTextBlock()
        {
            // Every cell is created up front, so the properties and ValueHex never meet a null
            // entry.
            content = new HexValue[16];

            for (int i = 0; i < 16; i++)
            {
                content[i] = new HexValue();
            }
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        //////////////////////////////////////////////////

        void Set(int index, string value)
        {
            // For "a", ValueHex becomes 0x0A and Value becomes "0A". If parsing throws, the catch
            // leaves the cell as it was, and no notification tells a binding to reread it.
            try
            {
                content[index].ValueHex = (byte)int.Parse(value, NumberStyles.HexNumber);
                // Value is rebuilt from the stored byte rather than copied from the input, so "0a"
                // and "A" read back identically.
                content[index].Value = string.Format("{0:X2}", content[index].ValueHex);
            }
            catch (Exception)
            {
                // Wrong user input - rolling back to the last value
            }
        }

        //////////////////////////////////////////////////

        public string Value0
        {
            // Value0 through Value15 differ only in the index they pass; each one maps to one cell
            // of content.
            get { return content[0].Value; }
            set { Set(0, value); }
        }
        public string Value1
        {
            get { return content[1].Value; }
            set { Set(1, value); }
        }
        public string Value2
        {
            get { return content[2].Value; }
            set { Set(2, value); }
        }
        public string Value3
        {
            get { return content[3].Value; }
            set { Set(3, value); }
        }
        public string Value4
        {
            get { return content[4].Value; }
            set { Set(4, value); }
        }
        public string Value5
        {
            get { return content[5].Value; }
            set { Set(5, value); }
        }
        public string Value6
        {
            get { return content[6].Value; }
            set { Set(6, value); }
        }
        public string Value7
        {
            get { return content[7].Value; }
            set { Set(7, value); }
        }
        public string Value8
        {
            get { return content[8].Value; }
            set { Set(8, value); }
        }
        public string Value9
        {
            get { return content[9].Value; }
            set { Set(9, value); }
        }
        public string Value10
        {
            get { return content[10].Value; }
            set { Set(10, value); }
        }
        public string Value11
        {
            get { return content[11].Value; }
            set { Set(11, value); }
        }
        public string Value12
        {
            get { return content[12].Value; }
            set { Set(12, value); }
        }
        public string Value13
        {
            get { return content[13].Value; }
            set { Set(13, value); }
        }
        public string Value14
        {
            get { return content[14].Value; }
            set { Set(14, value); }
        }
        public string Value15
        {
            get { return content[15].Value; }
            set { Set(15, value); }
        }

        public byte[] ValueHex
        {
            get 
            {
                // A fresh array is built on each read, so changing the returned bytes does not
                // alter the cells.
                byte[] val = new byte[content.Length];
                for (int i = 0; i < content.Length; i++)
                {
                    val[i] = content[i].ValueHex;
                }
                return val;
            }
            set
            {
                // Reads value[0] to value[15]; a shorter array throws IndexOutOfRangeException and
                // extra elements are ignored. Only ValueHex of each cell is assigned here.
                for (int i = 0; i < content.Length; i++)
                {
                    content[i].ValueHex = value[i];
                }
            }
        }

    }
}
