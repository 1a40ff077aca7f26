/*
 * Shows one NVM page as an editable hex grid of 16 bytes per row plus an ASCII column, backed by
 * the DataTableBytes table. The host calls InitContent for the page's base address, locked length,
 * size and type, then Set to fill the table; Get reads it back as bytes, and SetLockedArea changes
 * how many leading bytes are painted red. Painting needs realized rows, so RefreshLockedColors is
 * retried from focus, resize and visibility handlers and from a background thread that posts to
 * the UI dispatcher until one pass reaches every cell. Search, file load/save and cell editing all
 * go through the two-digit hex strings in the table.
 */
namespace Origa2
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Threading;
    using Microsoft.Win32;
    using System.Diagnostics;
    using System.Reflection;

    /// <summary>
    /// Interaction logic for UserControlHexEdit.xaml
    /// </summary>
    public partial class UserControlHexEdit : UserControl
    {
        /// <summary>
        /// Invoked by the host to leave this view; nothing in this class calls it.
        /// </summary>
        public NavigateBackCallback callback { get; set; }

        /// <summary>
        /// Receives "found at" messages from Search, with code 1; a null value means no status is
        /// reported.
        /// </summary>
        public StatusMessageCallback status { get; set; }

        /// <summary>
        /// Holds one row per 16 bytes; each cell is two hex digits, or "--" past the data, and the
        /// Dump column holds the ASCII text.
        /// </summary>
        DataSetHex ds = new DataSetHex();

        /// <summary>
        /// Fill value for bytes past the end of a loaded file, so a short file still gives nvmSize
        /// bytes.
        /// </summary>
        const byte NVM_EMPTY = 0;

        /// <summary>
        /// Address of the first byte, added to row offsets for the row headers and the search
        /// status text.
        /// </summary>
        uint nvmBase;
        /// <summary>
        /// Count of leading bytes drawn as locked or protected; it is also where focus goes first
        /// on unprotected pages.
        /// </summary>
        uint nvmStart;
        /// <summary>
        /// Number of bytes on the page; it fixes the row count (rounded up to 16) and the length
        /// Get and SaveNVM return.
        /// </summary>
        uint nvmSize;
        NvmPageType nvmType;
        /// <summary>
        /// Set by LoadByteArray; until then RefreshLockedColors paints nothing.
        /// </summary>
        bool loaded;

        OrigaCommunication oComm;
        /// <summary>
        /// Scan position used only inside Search.
        /// </summary>
        int currentSearchPos;
        /// <summary>
        /// Offset of the last search hit, or -1 when there is none, which makes the next upward
        /// search start at byte 0.
        /// </summary>
        int lastFoundPos;
        /// <summary>
        /// Linear byte offset of the current cell, row * 16 + column, kept by SetFocusToByte and
        /// CellClicked.
        /// </summary>
        int currentPos;
        /// <summary>
        /// Chooses how GetPattern reads the search box: ASCII text when true, hex digits when
        /// false.
        /// </summary>
        bool searchAscii;
        /// <summary>
        /// Foreground captured at construction and restored on unlocked bytes.
        /// </summary>
        Brush textBrush;
        Brush lockedBrush;
        /// <summary>
        /// True once a colour pass reached every cell; written by the UI thread and read by
        /// ColorizeTask's background thread.
        /// </summary>
        volatile bool colorCorrect;
        /// <summary>
        /// Built once so ColorizeTask can post the same repaint to the dispatcher again and again.
        /// </summary>
        RefreshLockedColorsDelegate _refreshColors;

        public UserControlHexEdit()
        {
            InitializeComponent();

            oComm = new OrigaCommunication();

            loaded = false;
            currentPos = 0;
            currentSearchPos = 0;
            lastFoundPos = -1;
            // Read before any locked colouring, so it is the control's normal text colour.
            textBrush = Foreground;
            lockedBrush = new SolidColorBrush(Colors.Red);

            _refreshColors = new RefreshLockedColorsDelegate(RefreshLockedColors);
        }

        /// <summary>
        /// Sets nvmStart to the new locked length and repaints; with a nonzero length the repaint
        /// is retried on a background thread, because cells that are not realized yet cannot be
        /// coloured.
        /// </summary>
        public void SetLockedArea(uint locked)
        {
            nvmStart = locked;
            // Marks the colours stale, so ColorizeTask keeps posting repaints until a full pass
            // succeeds.
            colorCorrect = false;

            // only for unprotected nvm blocks, but during Load the type is not yet
            // stored to the field nvmType, therefor check for nvmStart
            if (nvmStart > 0)
            {
                ThreadStart task = new ThreadStart(ColorizeTask);
                Thread thread = new Thread(task);
                // A background thread does not keep the process alive if the window closes while
                // it is still retrying.
                thread.IsBackground = true;
                thread.Start();
            }
            else
            {
                // No locked area left (an unlock): one pass repaints the bytes that were red.
                RefreshLockedColors();
            }
        }

        /// <summary>
        /// Parses each hex cell in row order back into a byte, stopping once nvmSize bytes are
        /// filled so the padding of a partial last row is not read.
        /// </summary>
        public byte[] Get()
        {
            byte[] data = new byte[nvmSize];

            int count = 0;
            for (int r = 0; r < ds.DataTableBytes.Rows.Count; r++)
            {
                for (int c = 0; c < 16; c++)
                {
                    data[count++] = (byte)int.Parse(ds.DataTableBytes.Rows[r].ItemArray[c] as string, System.Globalization.NumberStyles.HexNumber);

                    if (count == nvmSize) break;
                }
            }

            return (data);
        }

        /// <summary>
        /// Replaces the grid contents with data and resets the last hit, so the next upward search
        /// starts again at offset 0.
        /// </summary>
        public void Set(byte[] data)
        {
            lastFoundPos = -1;
            colorCorrect = false;
            LoadByteArray(data);
            ResizeColumns();
            RefreshLockedColors();
            // Moves focus to the first byte and sets currentPos to 0.
            SetFocusToByte(0, 1);
        }

        /// <summary>
        /// Stores the page geometry only; nothing is redrawn until Set or a file load fills the
        /// table, which must come after this call because LoadByteArray sizes the rows from
        /// nvmSize.
        /// </summary>
        public void InitContent(NvmPageType type, uint start, uint offset, uint size)
        {
            nvmBase = start;
            nvmStart = offset;
            nvmSize = size;
            nvmType = type;
            colorCorrect = false;
        }

        /// <summary>
        /// Colours each byte cell red with a "locked"/"protected" tooltip when its offset is below
        /// nvmStart, and normal otherwise; it works only for an unprotected page that is loaded and
        /// visible.
        /// </summary>
        public void RefreshLockedColors()
        {
            if (IsVisible && loaded && nvmType == NvmPageType.unprotectedNVM)
            {
                DataGridRow r = null;
                int columnPos = 0;
                int rowPos = 0;
                // GetRow scrolls rows into view while realizing them, so the position is saved
                // here and focus is restored after the loop.
                int currentPosSaved = currentPos;

                // Set first and cleared by any cell that cannot be reached, so it stays true only
                // when the whole page was painted.
                colorCorrect = true;
                // Example: with nvmStart = 0x20, offsets 0 to 0x1F, the first two rows, turn red
                // and the rest keep textBrush.
                for (int i = 0; i < nvmSize; i++)
                {
                    if (columnPos == 0)
                    {
                        // One row lookup per 16 bytes; columnPos wraps back to 0 at the start of
                        // each row.
                        r = GetRow(rowPos);
                    }

                    if (r == null)
                    {
                        colorCorrect = false;
                    }
                    else
                    {
                        FrameworkElement fe = gridNVM.Columns[columnPos].GetCellContent(r);
                        if (fe == null)
                        {
                            colorCorrect = false;
                        }
                        else
                        {
                            TextBlock tb = fe as TextBlock;

                            if (tb != null)
                            {
                                if (i < nvmStart)
                                {
                                    tb.ToolTip = App.selectedOriga.IsOriga1 ? "protected" : "locked";
                                    tb.Foreground = this.lockedBrush;
                                }
                                else
                                {
                                    tb.ToolTip = App.selectedOriga.IsOriga1 ? "writable protected" : "unprotected";
                                    tb.Foreground = this.textBrush;
                                }
                            }
                        }
                    }

                    columnPos++;

                    // last column ? (17 columns : [0,...,0xF][Ascii]), therefor 16
                    if (columnPos == 16)
                    {
                        // yes, then goto new row
                        columnPos = 0;
                        rowPos++;
                    }
                }

                this.SetFocusToByte(currentPosSaved, 1);
            }
            else
            {
                colorCorrect = false;
            }
        }

        /// <summary>
        /// Runs on a background thread, so IsVisible and the other checks are read through
        /// Dispatcher.Invoke on the UI thread.
        /// </summary>
        private void ColorizeTask()
        {
            colorCorrect = false;
            // Keeps posting a recolour to the UI thread every 100 ms until one pass finds every
            // cell realized and sets colorCorrect to true. It ends while there is nothing to paint
            // (the control hidden, no data, or not an unprotected page); HandleVisibilityChanged
            // starts it again when the control is shown.
            while (colorCorrect == false && this.Dispatcher.Invoke(() => IsVisible && loaded && nvmType == NvmPageType.unprotectedNVM))
            {
                // BeginInvoke queues the repaint without waiting; the 100 ms sleep gives the grid
                // time to realize rows before the next check.
                this.Dispatcher.BeginInvoke(_refreshColors);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Rebuilds the table from data, one row per 16 bytes of nvmSize; cells past the end of
        /// data become "--", and a last partial row is padded this way.
        /// </summary>
        private void LoadByteArray(byte[] data)
        {
            // Old rows are dropped first, so loading never appends to a previous page.
            ds.DataTableBytes.Rows.Clear();

            int count = 0;
            for (int i = 0; i < nvmSize; i = i + 16)
            {
                DataSetHex.DataTableBytesRow row = ds.DataTableBytes.NewDataTableBytesRow();

                string s;
                StringBuilder sb = new StringBuilder();
                for (int k = 0; k < 16; k++)
                {
                    // Two uppercase hex digits per byte, "--" past the end of data. These strings
                    // are what Get and SaveNVM parse and what Search compares.
                    s = count < data.Length ? string.Format("{0:X2}", data[count]) : "--";
                    switch (k)
                    {
                        case 0: row.Byte0 = s; break;
                        case 1: row.Byte1 = s; break;
                        case 2: row.Byte2 = s; break;
                        case 3: row.Byte3 = s; break;
                        case 4: row.Byte4 = s; break;
                        case 5: row.Byte5 = s; break;
                        case 6: row.Byte6 = s; break;
                        case 7: row.Byte7 = s; break;
                        case 8: row.Byte8 = s; break;
                        case 9: row.Byte9 = s; break;
                        case 10: row.ByteA = s; break;
                        case 11: row.ByteB = s; break;
                        case 12: row.ByteC = s; break;
                        case 13: row.ByteD = s; break;
                        case 14: row.ByteE = s; break;
                        case 15: row.ByteF = s; break;
                        default: break;
                    }

                    // Padding cells show "." in the ASCII column and do not advance count.
                    if (s == "--")
                    {
                        sb.Append(".");
                        continue;
                    }

                    if (count < data.Length)
                    {
                        // Only codes 33 to 127 are shown as characters; space, control codes and
                        // bytes from 128 up appear as ".".
                        if (data[count] > 32 && data[count] < 128)
                        {
                            sb.Append((char)data[count]);
                        }
                        else
                        {
                            sb.Append(".");
                        }
                        count++;
                    }
                }
                row.Dump = sb.ToString();

                ds.DataTableBytes.Rows.Add(row);
            }

            // Lets RefreshLockedColors paint from now on.
            loaded = true;

            gridNVM.ItemsSource = ds.DataTableBytes;
        }

        /// <summary>
        /// Gives each data row a header with its address; for example nvmBase 0x1000 and row index
        /// 2 give "0x1020".
        /// </summary>
        private void gridNVM_LoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            // The grid's blank new-item row is squeezed to one pixel and collapsed, so it takes no
            // room below the data.
            if (e.Row.Item == CollectionView.NewItemPlaceholder)
            {
                e.Row.Visibility = Visibility.Collapsed;
                e.Row.Height = 1;
                e.Row.MaxHeight = 1;
            }
            else
            {
                e.Row.Header = string.Format("0x{0:X4}", nvmBase + e.Row.GetIndex() * 16);
            }
        }

        private void gridNVM_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.gridNVM.IsInitialized)
            {
                ResizeColumns();
                RefreshLockedColors();
            }
        }

        /// <summary>
        /// Splits the grid width into 16 hex columns and an ASCII column of fixed width, then sets
        /// wrapping, input handlers, headers and read-only flags; it needs all 17 columns to exist.
        /// </summary>
        private void ResizeColumns()
        {
            if (this.gridNVM.Columns.Count != 17)
            {
                return;
            }

            // 20 is the width of the vertical scrollbar
            int scrollbarWidth = this.gridNVM.VerticalScrollBarVisibility == ScrollBarVisibility.Visible ? 20 : 0;

            // 16 characters of the ascii column
            // so the ascii column is 16 * FontSize wide
            // FontSize * 0.68 : empirical axis to size the width of the ascii column
            double wAscii = 16 * (this.gridNVM.Columns[16] as DataGridTextColumn).FontSize * 0.68;

            // columns 0 to 15 => [0,..,0xf]
            // column 16 => ascii
            // subtract 62px because of the first colum [0x0000]
            // and subtract the width of the ascii column and the width for the vertical scrollbar
            double w = (this.gridNVM.ActualWidth - 62 - wAscii - scrollbarWidth) / 16;

            // subtract 62px because of the first colum [0x0000]
            // and subtract the width of the ascii column and the width for the vertical scrollbar
            double wRest = (this.gridNVM.ActualWidth - 62 - wAscii - scrollbarWidth);

            // The first 15 hex columns get w each; the one at display index 15 gets whatever width
            // is left, so the 16 hex columns fill the space exactly.
            for (int i = 0; i < this.gridNVM.Columns.Count - 1; i++)
            {
                // Columns with displayIndex == 15 are the last column w*[0..0xF]
                // therefor calculate the better hex width
                if ((this.gridNVM.Columns[i] as DataGridTextColumn).DisplayIndex < 15)
                {
                    (this.gridNVM.Columns[i] as DataGridTextColumn).Width = w;
                    wRest -= w;
                }
                else
                {
                    (this.gridNVM.Columns[i] as DataGridTextColumn).Width = wRest;
                }
            }

            (this.gridNVM.Columns[16] as DataGridTextColumn).Width = wAscii;
            this.gridNVM.Columns[16].IsReadOnly = true;

            // Only rows that GetRow can realize are reached, so cells realized later get no
            // TextInput handler until the next resize.
            for (int r = 0; r < this.gridNVM.Items.Count; r++)
            {
                for (int c = 0; c < this.gridNVM.Columns.Count; c++)
                {
                    DataGridRow row = GetRow(r);
                    if (row != null)
                    {
                        FrameworkElement fe = this.gridNVM.Columns[c].GetCellContent(row);

                        TextBlock tb = fe as TextBlock;

                        if (tb != null)
                        {
                            tb.TextWrapping = TextWrapping.NoWrap;
                            tb.TextTrimming = TextTrimming.CharacterEllipsis;
                            // Removed first, so each resize leaves one handler on the cell.
                            tb.TextInput -= gridNVM_TextInput;
                            tb.TextInput += gridNVM_TextInput;
                        }
                        else
                        {
                            TextBox textBox = fe as TextBox;

                            if (textBox != null)
                            {
                                textBox.TextWrapping = TextWrapping.NoWrap;
                                textBox.TextInput -= gridNVM_TextInput;
                                textBox.TextInput += gridNVM_TextInput;
                            }
                        }
                    }
                }
            }

            // set header text of columns [0..0xF]
            for (int i = 0; i < this.gridNVM.Columns.Count - 1; i++)
            {
                this.gridNVM.Columns[i].Header = string.Format("{0:X1}", i);
            }

            // set read only columns dependend on page type
            for (int i = 0; i < this.gridNVM.Columns.Count; i++)
            {
                // The ASCII column is never editable; on any page other than unprotectedNVM every
                // column is read-only.
                if (nvmType == NvmPageType.unprotectedNVM)
                {
                    if (i == 16)
                    {
                        this.gridNVM.Columns[i].IsReadOnly = true;
                    }
                }
                else
                {
                    this.gridNVM.Columns[i].IsReadOnly = true;
                }
            }

            this.gridNVM.CanUserAddRows = false;                    // hide last empty line
            this.gridNVM.CanUserDeleteRows = false;                 // hide delete mark
            this.gridNVM.CanUserResizeColumns = false;              // don't allow shift resizing
            this.gridNVM.CanUserSortColumns = false;                // don't allow sorting of columns
            this.gridNVM.CanUserReorderColumns = false;             // don't allow drag columns
        }

        /// <summary>
        /// Lays out the columns and sets the first focus: the first byte after the locked area on
        /// unprotected pages, byte 0 otherwise.
        /// </summary>
        private void gridNVM_Loaded(object sender, RoutedEventArgs e)
        {
            // first time gets called with 0 items so no column functions can be called
            // stop here
            if (this.gridNVM.Columns.Count < 16)
            {
                return;
            }

            ResizeColumns();

            if (nvmType == NvmPageType.unprotectedNVM)
            {
                RefreshLockedColors();
                SetFocusToByte((int)(nvmStart), 1);
            }
            else
            {
                SetFocusToByte(0, 1);
            }
        }

        /// <summary>
        /// Returns the container for a row index, scrolling it into view when virtualization has
        /// not made it yet; it can still return null, and the scroll moves the visible area.
        /// </summary>
        private DataGridRow GetRow(int index)
        {
            DataGridRow row = (DataGridRow)gridNVM.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                // may be virtualized, bring into view and try again
                gridNVM.ScrollIntoView(gridNVM.Items[index]);
                row = (DataGridRow)gridNVM.ItemContainerGenerator.ContainerFromIndex(index);
            }

            return (row);
        }

        /// <summary>
        /// Reads a .bin file and pads it with NVM_EMPTY or cuts it to nvmSize bytes before showing
        /// it; a file that cannot be read leaves the grid as it was.
        /// </summary>
        private void LoadNVM(object sender, RoutedEventArgs e)
        {
            int currentPosSaved = currentPos;

            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.FileName = nvmType == NvmPageType.protectedNVM ? "protected" : "unprotected";
            dlg.DefaultExt = ".bin";
            dlg.Filter = "Binary (.bin)|*.bin";

            // Open document
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                string path = dlg.FileName;
                try
                {
                    byte[] data = System.IO.File.ReadAllBytes(path);

                    byte[] filled = new byte[nvmSize];
                    for (int i = 0; i < nvmSize; ++i)
                    {
                        // Example: a 10-byte file on a 16-byte page fills offsets 10 to 15 with 0.
                        filled[i] = (i < data.Length) ? data[i] : NVM_EMPTY;
                    }

                    LoadByteArray(filled);
                    ResizeColumns();
                }
                catch (Exception)
                {
                }
            }

            // Runs whether or not a file was loaded, so the cursor goes back to where it was
            // before the dialog.
            SetFocusToByte(currentPosSaved, 1);
        }

        /// <summary>
        /// Writes the grid contents, parsed as Get does, to a chosen .bin file.
        /// </summary>
        private void SaveNVM(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // With CheckFileExists off, a new file name can be typed.
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = true;
            dlg.FileName = nvmType == NvmPageType.protectedNVM ? "protected" : "unprotected";
            dlg.DefaultExt = ".bin";
            dlg.Filter = "Binary (.bin)|*.bin";

            // Show save file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                string path = dlg.FileName;
                int count;

                try
                {
                    // Get current values of HEX view
                    byte[] data = new byte[nvmSize];

                    count = 0;
                    for (int r = 0; r < ds.DataTableBytes.Rows.Count; r++)
                    {
                        for (int c = 0; c < 16; c++)
                        {
                            // Cells are parsed in row order until nvmSize bytes are filled, the
                            // same way as Get.
                            data[count++] = (byte)int.Parse(ds.DataTableBytes.Rows[r].ItemArray[c] as string, System.Globalization.NumberStyles.HexNumber);

                            if (count == nvmSize) break;
                        }
                    }

                    // Writes exactly nvmSize bytes, replacing any existing file. An error is
                    // shown, so a file that could not be written is not taken as saved.
                    System.IO.File.WriteAllBytes(path, data);
                }
                catch (Exception ex)
                {
                    // A failed parse or write shows its message and leaves no file reported as
                    // written.
                    MessageBox.Show("Cannot save NVM: " + ex.Message);
                }
            }
        }

        private void SearchDown(object sender, RoutedEventArgs e)
        {
            Search(false);
        }

        private void SearchUp(object sender, RoutedEventArgs e)
        {
            Search(true);
        }

        private void DataRowModified(object sender, DataSetHex.DataTableBytesRowChangeEvent e)
        {
        }

        /// <summary>
        /// Gives the control another chance to paint colours that an earlier pass could not reach.
        /// </summary>
        private void GotFocusHandler(object sender, RoutedEventArgs e)
        {
            if (!colorCorrect)
            {
                RefreshLockedColors();
            }
        }

        /// <summary>
        /// Cleans what was typed into a hex cell down to two uppercase hex digits and updates the
        /// matching character in the ASCII column's displayed text.
        /// </summary>
        private void gridNVM_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            int row = e.Row.GetIndex();
            int column = e.Column.DisplayIndex;

            string oldHex = (string)ds.DataTableBytes.Rows[row].ItemArray[column];

            DataGridColumn c = gridNVM.Columns[column];
            FrameworkElement fe = c.GetCellContent(e.Row);

            c.IsReadOnly = false;

            TextBox hexEditor = fe as TextBox;

            if (column < 16 && hexEditor != null)
            {
                string txtHex = hexEditor.Text;
                // Only 0-9 and A-F are kept after upper-casing; every other character is dropped.
                txtHex = txtHex.ToUpper();

                StringBuilder sb = new StringBuilder();
                
                // Clean TextBox text 
                for (int i = 0; i < txtHex.Length; i++)
                {
                    if ((txtHex[i] >= '0' && txtHex[i] <= '9') || (txtHex[i] >= 'A' && txtHex[i] <= 'F'))
                    {
                        sb.Append(txtHex[i]);
                    }
                }

                txtHex = sb.ToString();

                // Zero digits give "00", one digit gets a leading zero; for three or more, "1AB"
                // with oldHex "AB" finds it at index 1 and keeps Substring(0, 2) = "1A", while
                // "ABC" finds it at 0 and keeps "AB".
                switch (txtHex.Length)
                {
                    case 0:
                        txtHex = "00";
                        break;
                    case 1:
                        txtHex = "0" + txtHex;
                        break;
                    case 2:
                        break;
                    default:
                        if (txtHex.IndexOf(oldHex) > 0)
                        {
                            txtHex = txtHex.Substring(txtHex.Length - 3, 2);
                        }
                        else
                        {
                            txtHex = txtHex.Substring(0, 2);
                        }
                        break;
                }

                hexEditor.Text = txtHex;

                // The ASCII text is changed only when the value differs, so an unchanged cell
                // keeps its text.
                if (oldHex != txtHex)
                {
                    c = gridNVM.Columns[16];
                    fe = c.GetCellContent(e.Row);

                    TextBlock tb = fe as TextBlock;

                    byte b = (byte)int.Parse(txtHex, System.Globalization.NumberStyles.HexNumber);

                    // Clear StringBuilder
                    sb.Clear();

                    // Process only string logic
                    if (b >= 32 && b < 127)
                    {
                        sb.Append((char)b);
                    }
                    else
                    {
                        sb.Append('.');
                    }

                    if (column == 0)
                    {
                        tb.Text = sb.ToString() + tb.Text.Substring(1, 15);

                    }
                    else if (column == 15)
                    {
                        tb.Text = tb.Text.Substring(0, 15) + sb.ToString();
                    }
                    else
                    {
                        // Example for column 5: the first 5 characters, the new one, then the 10
                        // after position 5 make the 16-character line again.
                        string after = tb.Text.Substring(column + 1, 15 - column);
                        string before = tb.Text.Substring(0, column);
                        tb.Text = before + sb.ToString() + after;
                    }
                }
            }
        }

        /// <summary>
        /// Switches the cell's TextBox into overtype mode through non-public WPF members, so typed
        /// digits replace the existing ones; padding cells holding "--" cannot be edited.
        /// </summary>
        private void gridNVM_CellEditBeginning(object sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
        {
            int row = e.Row.GetIndex();
            int column = e.Column.DisplayIndex;

            string s = (string)ds.DataTableBytes.Rows[row].ItemArray[column];

            DataGridColumn c = gridNVM.Columns[column];
            FrameworkElement fe = c.GetCellContent(e.Row);

            TextBox hexEditor = fe as TextBox;

            if (hexEditor != null)
            {
                PropertyInfo textEditorProperty = typeof(TextBox).GetProperty("TextEditor", BindingFlags.Instance | BindingFlags.NonPublic);
                object textEditor = textEditorProperty.GetValue(hexEditor, null);
                PropertyInfo overtypeModeProperty = textEditor.GetType().GetProperty("_OvertypeMode", BindingFlags.Instance | BindingFlags.NonPublic);
                overtypeModeProperty.SetValue(textEditor, true, null);

                if (hexEditor.Text == "--")
                {
                    e.Cancel = true;
                }
            }
            else
            {
                TextBlock tb = fe as TextBlock;
                if (tb.Text == "--")
                {
                    e.Cancel = true;
                }
            }
        }

        private void gridNVM_TextInput(object sender, TextCompositionEventArgs e)
        {
            string t = e.Text;

            int l = t.Length;
        }

        private void SelectHexSearch(object sender, RoutedEventArgs e)
        {
            searchAscii = false;
        }

        private void SelectAsciiSearch(object sender, RoutedEventArgs e)
        {
            searchAscii = true;
        }

        /// <summary>
        /// Finds the pattern from the byte next to currentPos; up = true scans towards higher
        /// offsets, comparing the pattern front to back, and up = false scans downwards, comparing
        /// it back to front.
        /// </summary>
        private void Search(bool up)
        {
            int foundPosInit;
            byte[] pattern;

            pattern = GetPattern();

            int currentPosSaved = currentPos;
            int found = 0;
            if (up == true)
            {
                currentSearchPos = currentPos + 1;
            }
            else
            {
                currentSearchPos = currentPos - 1;
            }

            // An upward search with no previous hit starts at offset 0 instead of after the
            // cursor.
            if (up == true && lastFoundPos == -1)
            {
                currentSearchPos = 0;
            }

            if (up == false && currentSearchPos >= nvmSize)
            {
                currentSearchPos = (int)nvmSize - 1;
            }

            foundPosInit = currentSearchPos;
            // On each mismatch the scan goes back to where the partial match began and then moves
            // one step on, so overlapping matches are not skipped.
            while (found < pattern.Length)
            {
                if (currentSearchPos < 0 || currentSearchPos >= nvmSize)
                {
                    break;
                }

                int row = currentSearchPos / 16;
                int column = currentSearchPos % 16;
                int index;

                if (up == true)
                {
                    index = found;
                }
                else
                {
                    index = pattern.Length - found - 1;
                }

                if (found == 0)
                {
                    foundPosInit = currentSearchPos;
                }

                // Bytes are compared as their two-digit uppercase hex strings, the form
                // LoadByteArray writes.
                string s = (string)ds.DataTableBytes.Rows[row].ItemArray[column];

                if (s == string.Format("{0:X2}", pattern[index]))
                {
                    found++;
                }
                else
                {
                    found = 0;
                    currentSearchPos = foundPosInit;
                }

                if (up == true)
                {
                    currentSearchPos++;
                }
                else
                {
                    currentSearchPos--;
                }
            }

            if (found < pattern.Length)
            {
                MessageBox.Show("not found");
                SetFocusToByte(currentPosSaved, 1);
                lastFoundPos = -1;
                return;
            }

            // A downward hit ends on the pattern's last byte; for pattern AA BB matched at
            // 0x0E-0x0F, foundPosInit is 0x0F and becomes 0x0E.
            if (!up)
            {
                foundPosInit = foundPosInit - (pattern.Length - 1);
            }

            if (status != null)
            {
                // Reports the absolute address: offset plus nvmBase.
                status(1, string.Format("found at 0x{0:X4}", foundPosInit + nvmBase));
            }

            // Selects every byte of the hit, and lastFoundPos makes the next upward search
            // continue after it.
            SetFocusToByte(foundPosInit, pattern.Length);
            lastFoundPos = foundPosInit;
        }

        /// <summary>
        /// Hex text is read in pairs of digits with spaces ignored ("AA BB" gives AA BB); ASCII
        /// text gives its character codes.
        /// </summary>
        private byte[] GetPattern()
        {
            string text = textBoxSearch.Text;

            if (searchAscii)
            {
                return (Encoding.ASCII.GetBytes(text));
            }

            text = text.Replace(" ", "");
            // Util.HexToByteArray is given half the length after spaces are removed as the number
            // of bytes.
            return (Util.HexToByteArray(text, text.Length / 2));
        }

        /// <summary>
        /// Selects count consecutive cells starting at byte offset index, which may run onto
        /// following rows, makes the first one current and records index as currentPos; an offset
        /// outside the grid is ignored.
        /// </summary>
        private void SetFocusToByte(int index, int count = 1)
        {
            if (index / 16 >= gridNVM.Items.Count || index % 16 >= gridNVM.Columns.Count)
            {
                return;
            }
            this.gridNVM.Focus();
            this.gridNVM.SelectedCells.Clear();
            for (int i = 0; i < count; i++)
            {
                // A linear offset maps to row offset / 16 and column offset % 16; for example 0x23
                // gives row 2, column 3.
                DataGridCellInfo currentCell = new DataGridCellInfo(gridNVM.Items[(index + i) / 16], gridNVM.Columns[(index + i) % 16]);
                gridNVM.ScrollIntoView(gridNVM.Items[(index + i) / 16]);
                if (i == 0)
                {
                    gridNVM.CurrentCell = currentCell;
                    gridNVM.SelectedItem = currentCell;
                }

                if (!gridNVM.SelectedCells.Contains(currentCell))
                {
                    gridNVM.SelectedCells.Add(currentCell);
                }
            }
            currentPos = index;
        }

        //-----------------------------------------------------------------------------
        // detect mouse click to set current position
        //-----------------------------------------------------------------------------
        private void CellClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its cell and then to that cell's row, to turn
            // the click into a byte offset.
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            while ((dep != null) && !(dep is DataGridCell))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            if (dep == null)
            {
                return;
            }

            if (!(dep is DataGridCell))
            {
                return;
            }

            DataGridCell cell = (DataGridCell)dep;

            while ((dep != null) && !(dep is DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            if (dep == null)
            {
                return;
            }

            int column = cell.Column.DisplayIndex;
            DataGridRow row = dep as DataGridRow;
            int rowIndex = gridNVM.ItemContainerGenerator.IndexFromContainer(row);

            currentPos = rowIndex * 16 + column;
            // A click cancels the previous hit, so the next upward search starts at offset 0.
            lastFoundPos = -1;

            if (nvmType == NvmPageType.unprotectedNVM)
            {
                return;
            }

            // select last cell of protected pages
            if (currentPos >= nvmStart)
            {
                // On other page types the position is clamped to the last byte before nvmStart;
                // with nvmStart = 0 the uint subtraction wraps, the int cast gives -1, and the
                // check below turns it into 0.
                currentPos = (int)(nvmStart - 1);
                if (currentPos < 0)
                {
                    currentPos = 0;
                }
            }
        }

        //-----------------------------------------------------------------------------
        // Handles resizing of datagrid after visibility change
        //-----------------------------------------------------------------------------
        private void HandleVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsInitialized)
            {
                ResizeColumns();
                // Forcing it false makes the next pass decide again whether every cell could be
                // painted.
                colorCorrect = false;
                RefreshLockedColors();

                // A locked area this pass could not paint yet is retried as SetLockedArea does.
                if (IsVisible && !colorCorrect && nvmStart > 0)
                {
                    SetLockedArea(nvmStart);
                }
            }
        }

        private delegate void RefreshLockedColorsDelegate();
    }
}
