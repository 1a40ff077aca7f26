/*
 * Holds one row of 16 values in two parallel arrays, numbers in idata and their hexadecimal text
 * in sdata, and exposes them as a character dump, a whole-row string array and per-cell
 * properties. Setters parse hex text and keep the previous value when the input does not parse.
 * BeginEdit, CancelEdit and EndEdit snapshot both arrays into a spare HexLine and restore them on
 * cancel. Change notifications use names like "SVal[3]" and "Dump" so an indexed binding can
 * refresh a single cell.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Globalization;

namespace Origa2
{
    /// <summary>
    /// Represents the methods and properties of a line object that contains 16 byte values.
    /// </summary>
    public class HexLine : IEditableObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Index i holds the number whose text is sdata[i]; both arrays start with 16 entries,
        /// zeros and nulls.
        /// </summary>
        private int[] idata;
        private string[] sdata;

        private HexLine backupCopy;
        private bool inEdit;
        public event PropertyChangedEventHandler PropertyChanged;

        public HexLine()
        {
            idata = new int[0x10];
            sdata = new String[0x10];
        }

        public string Dump
        {
            get
            {
                StringBuilder ret = new StringBuilder();
                foreach (int b in idata)
                {
                    // Values up to 32, meaning control codes and space, show as '.', so a row
                    // starting 0x41 0x20 dumps as "A.".
                    if (b <= 32)
                        ret.Append('.');
                    else
                        ret.Append(string.Format("{0}", (char)b));
                }
                return ret.ToString();
            }
            set
            {
                int bytecounter = 0;
                foreach (char c in value)
                {
                    if (bytecounter >= idata.Length)
                        break;
                    // A '.' keeps the existing value, because the dump cannot tell which low value
                    // it stood for; any other character stores its low 8 bits, so 'A' gives 0x41
                    // and text "41". No "Dump" notification is raised here.
                    if (c != '.')
                    {
                        idata[bytecounter] = c & 0xff;
                        sdata[bytecounter] = string.Format("{0:X2}", idata[bytecounter]);
                        OnPropertyChanged("SVal[" + bytecounter + "]");
                    }
                    bytecounter++;
                }
            }
        }

        public string[] SVal
        {
            get
            {
                return sdata;
            }
            set
            {
                int bytecounter = 0;
                bool changed = false;
                foreach (String b in value)
                {
                    // Only cells whose text differs are touched; unparsable text leaves both
                    // arrays as they were, but the notification still fires so a bound cell
                    // rereads and shows the old value.
                    if (b != sdata[bytecounter])
                    {
                        try
                        {
                            idata[bytecounter] = int.Parse(b, NumberStyles.HexNumber);
                            sdata[bytecounter] = b;
                        }
                        catch (Exception)
                        {
                            // Wrong user input - rolling back to the last value
                        }
                        OnPropertyChanged("SVal[" + bytecounter + "]");
                        changed = true;
                    }
                    bytecounter++;
                }
                if (changed)
                {
                    // One "Dump" notification covers the whole row, after all cells are processed.
                    OnPropertyChanged("Dump");
                }
            }
        }

        public string Val0
        {
            get { return sdata[0]; }

            // Stores the text as typed rather than reformatted, and raises no notification.
            set 
            { 
                try
                {
                    idata[0] = int.Parse(value, NumberStyles.HexNumber); sdata[0] = value; 
                }
                catch (Exception)
                {
                    // Wrong user input - rolling back to the last value
                }
            }
        }

        public string Val1
        {
            get { return sdata[1]; }

            set 
            { 
                try
                {
                    idata[1] = int.Parse(value, NumberStyles.HexNumber); sdata[1] = value; 
                }
                catch (Exception)
                {
                    // Wrong user input - rolling back to the last value
                }
            }
        }

        //Pop the data back to the object when user do CancelEdit
        public void CancelEdit()
        {
            if (!inEdit)
            return;

            inEdit = false;
            // Adopts the backup's arrays instead of copying them; no change notification is
            // raised.
            sdata = backupCopy.sdata;
            idata = backupCopy.idata;
            return;
        }
        //save a temporary copy of the data in case action cancels
        public void BeginEdit()
        {
            // A second BeginEdit during an edit is ignored, so the snapshot keeps the state from
            // when editing started.
            if (inEdit)
            return;

            inEdit = true;
            backupCopy = new HexLine();

            backupCopy.sdata = new String[sdata.Length];
            backupCopy.idata = new int[sdata.Length];

            // The element-wise copy keeps later edits to this row's arrays out of the snapshot.
            for(int i=0;i<sdata.Length;i++)
            {
                backupCopy.sdata[i] = sdata[i];
                backupCopy.idata[i] = idata[i];
            }

            return; 
        }
        public void EndEdit()
        {
            if (!inEdit)
            return; 

            inEdit = false;
            // Committing only drops the snapshot; the current arrays already hold the edited data.
            backupCopy = null;
            return;
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
   }
}
