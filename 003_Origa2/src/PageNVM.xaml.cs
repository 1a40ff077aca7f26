/*
 * Shows and edits a device's non-volatile memory, identity bytes and lifespan counter by sending
 * command records through an OrigaCommunication instance. Each answered record comes back through
 * _commandCallback, which queues CommandEvent on the page's dispatcher, and ProcessAnswer then
 * routes it by command code to a handler. The handlers update the hex labels, the lifespan box and
 * the two hex-edit tabs, and the read handlers re-send their request when the result is not a
 * success. The first visibility change after construction or Init sends the VID/PID, unique ID and
 * lifespan reads. A Read click reads the unprotected area, and that answer chains the protected
 * read.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Origa2
{
  /// <summary>
  /// Interaction logic for PageNVM.xaml
  /// </summary>
  public partial class PageNVM : Page
  {
    #region CUSTOMMEMBERS

    /// <summary>
    /// Number of tabs the constructor builds: index 0 holds the user NVM editor and index 1 the
    /// protected editor, and later code finds each editor by that index.
    /// </summary>
    const int PAGE_COUNT = 2;

    /// <summary>
    /// The eight XAML hex-byte controls, gathered so loops can index them; _readNVM fills them from
    /// the first eight bytes of a protected-area answer.
    /// </summary>
    private HexByteValue[] nvm;
    /// <summary>
    /// The eight unique-ID controls, filled by _readUniqueID in a reordered byte sequence.
    /// </summary>
    private HexByteValue[] uid;
    public MemoryContent MC2;

    /// <summary>
    /// Last known lifespan counter; the constructor value stays in the text box until the first
    /// lifespanRead answer replaces it.
    /// </summary>
    private uint lifeSpan;
    private byte[] protectedNVM;
    /// <summary>
    /// Replaced by the answer array of a successful readVPID; the display takes the VID from bytes
    /// 1 and 0 and the PID from bytes 3 and 2.
    /// </summary>
    private byte[] vid_pid;
    private OrigaCommunication oComm;
    private ComandEventHandler commandEvent;
    public NavigateBackCallback callback { get; set; }
    public StatusMessageCallback status { get; set; }
    /// <summary>
    /// Sent as the single data byte of every uniqueID command.
    /// </summary>
    private int selectedORIGA;
    /// <summary>
    /// Guards VisibilityChanged so the identity reads go out once, until Init clears it again.
    /// </summary>
    private bool contentValid;

    /// <summary>
    /// Lock-free add and remove: if another thread changes commandEvent between the read and
    /// CompareExchange, the loop retries with the newer list, so no handler is lost or revived.
    /// </summary>
    public event ComandEventHandler CommandEvent
    {
      add
      {
        ComandEventHandler handler = commandEvent;
        ComandEventHandler check;
        do
        {
          check = handler;
          ComandEventHandler combine = (ComandEventHandler)Delegate.Combine(check, value);
          handler = System.Threading.Interlocked.CompareExchange<ComandEventHandler>(ref commandEvent, combine, check);
        } while (handler != check);
      }
      remove
      {
        ComandEventHandler handler = commandEvent;
        ComandEventHandler check;
        do
        {
          check = handler;
          ComandEventHandler combine = (ComandEventHandler)Delegate.Remove(check, value);
          handler = System.Threading.Interlocked.CompareExchange<ComandEventHandler>(ref commandEvent, combine, check);
        } while (handler != check);
      }
    }
    #endregion

    public PageNVM()
    {
      InitializeComponent();
      #region set initial attributes / register events
      this.lifeSpan = 0x00BC614E;
      this.protectedNVM = new byte[0];
      this.vid_pid = new byte[4];
      
      this.callback = null;

      Random r = new Random(4711);
      this.oComm = new OrigaCommunication();

      // Every answer reaches ProcessAnswer through this subscription, because _commandCallback
      // raises commandEvent rather than calling a handler directly.
      this.CommandEvent += new ComandEventHandler(this.ProcessAnswer);

      this.nvm = new HexByteValue[8];
      this.uid = new HexByteValue[8];

      // Array order fixes which control each index addresses, so nvm[0] is the leftmost byte the
      // later loops write.
      this.nvm[0] = this.nvm0;
      this.nvm[1] = this.nvm1;
      this.nvm[2] = this.nvm2;
      this.nvm[3] = this.nvm3;
      this.nvm[4] = this.nvm4;
      this.nvm[5] = this.nvm5;
      this.nvm[6] = this.nvm6;
      this.nvm[7] = this.nvm7;

      this.uid[0] = this.uid0;
      this.uid[1] = this.uid1;
      this.uid[2] = this.uid2;
      this.uid[3] = this.uid3;
      this.uid[4] = this.uid4;
      this.uid[5] = this.uid5;
      this.uid[6] = this.uid6;
      this.uid[7] = this.uid7;

      // The placeholder format right-aligns in width 2, so zero shows as " 0", while answers use
      // X2 and show "00".
      for (int j = 0; j < 8; j++)
      {
        this.nvm[j].label.Content = String.Format("{0,2:X}", 0);
        this.uid[j].label.Content = String.Format("{0,2:X}", 0);
      }

      this.vid0.label.Content = String.Format("{0,2:X}", 0);
      this.vid1.label.Content = String.Format("{0,2:X}", 0);
      this.pid0.label.Content = String.Format("{0,2:X}", 0);
      this.pid1.label.Content = String.Format("{0,2:X}", 0);
      this.textBoxLifespan.IsReadOnly = true;
      this.textBoxLifespan.Text = lifeSpan.ToString();
      this.contentValid = false;
      #endregion
      // Builds the tabs in index order; writeNVM, loadNVM, saveNVM and _readNVM rely on index 0
      // being user NVM and index 1 being protected.
      for (int i = 0; i < PageNVM.PAGE_COUNT; i++)
      {
        TabItem tabItem = new TabItem();
        tabItem.IsVisibleChanged += IsVisibleChanged_Handler;
        
        switch (i)
        {
          case 0:
            {
              tabItem.Header = "User NVM";
              UserControlHexEdit dialog = new UserControlHexEdit();
              dialog.labelTitle.Content = "NVM Data";
              // The dialog reports through the page, which uses the page's status when called.
              dialog.status = new StatusMessageCallback(this.StatusMessage);
              tabItem.Content = dialog;
              tabNVM.Items.Add(tabItem);
            }
            break;

          case 1:
            {
              tabItem.Header = "Protected";
              UserControlHexEdit dialog = new UserControlHexEdit();
              dialog.labelTitle.Content = "Protected NVM";
              dialog.status = new StatusMessageCallback(this.StatusMessage);
              tabItem.Content = dialog;
              tabNVM.Items.Add(tabItem);
              // The protected tab is added but hidden; _readNVM still selects it briefly by index
              // while filling it.
              tabItem.Visibility = System.Windows.Visibility.Hidden;
            }
            break;
        }
      }
    }

    /// <summary>
    /// Stores the device index for uniqueID commands and clears contentValid, so the next
    /// VisibilityChanged re-sends all three identity reads.
    /// </summary>
    public void Init(int selectedORIGA)
    {
      this.selectedORIGA = selectedORIGA;
      this.contentValid = false;
    }

    private void buttonBackClicked(object sender, RoutedEventArgs e)
    {
      if (callback != null)
      {
        status(1, "");
        callback(PageType.selection);
      }
    }

    /// <summary>
    /// Forwards to the owner's status callback only when one is set; both tab editors report
    /// through here.
    /// </summary>
    private void StatusMessage(int index, string text)
    {
      if (status != null)
      {
        status(index, text);
      }
    }

    /// <summary>
    /// Only sends the decrement; _decrementLifespan then re-reads the counter so the box shows the
    /// device's new value.
    /// </summary>
    private void buttonDecrease_Click(object sender, RoutedEventArgs e)
    {
      this._command_decrementLifespan();
    }

    /// <summary>
    /// Loads a binary image laid out as saveNVM writes it and puts its unprotected section into tab
    /// 0.
    /// </summary>
    private void loadNVM(object sender, RoutedEventArgs e)
    {
      OpenFileDialog dlg = new OpenFileDialog();
      dlg.CheckFileExists = true;
      dlg.CheckPathExists = true;
      dlg.FileName = "nvm_content";
      dlg.DefaultExt = ".bin";
      dlg.Filter = "Binary (.bin)|*.bin";
      if (dlg.ShowDialog() == true)
      {
        string filename = dlg.FileName;
        byte[] dataRead = File.ReadAllBytes(filename);
        byte[] protectedData = new byte[App.O1_NVM_PROTECTED];
        byte[] unprotectedData = new byte[App.O1_NVM_UNPROTECTED];

        for (int i = 0; i < App.O1_NVM_PROTECTED; i++)
        {
          protectedData[i] = (dataRead.Length > i ? dataRead[i] : (byte)0);
        }

        // Unprotected bytes start at file offset App.FILE_NVM_PROTECTED; a file that ends early
        // leaves the remaining bytes zero.
        for (int i = 0; i < App.O1_NVM_UNPROTECTED; i++)
        {
          unprotectedData[i] = (dataRead.Length > App.FILE_NVM_PROTECTED + i ? dataRead[App.FILE_NVM_PROTECTED + i] : (byte)0);
        }

        ((this.tabNVM.Items[0] as TabItem).Content as UserControlHexEdit)
          .InitContent(NvmPageType.unprotectedNVM, 0x0000, 0x0000, (uint)unprotectedData.Length);
        ((this.tabNVM.Items[0] as TabItem).Content as UserControlHexEdit).Set(unprotectedData);
      }
    }

    /// <summary>
    /// Writes an image of App.FILE_NVM_PROTECTED zero bytes followed by App.FILE_NVM_UNPROTECTED
    /// bytes taken from tab 0, zero-padded when the editor holds fewer bytes and truncated when it
    /// holds more.
    /// </summary>
    private void saveNVM(object sender, RoutedEventArgs e)
    {
      SaveFileDialog dlg = new SaveFileDialog();
      dlg.CheckFileExists = false;
      dlg.CheckPathExists = true;
      dlg.FileName = "nvm_content";
      dlg.DefaultExt = ".bin";
      dlg.Filter = "Binary (.bin)|*.bin";
      if (dlg.ShowDialog() == true)
      {
        string filename = dlg.FileName;
        byte[] dataToSave = new byte[App.FILE_NVM_PROTECTED + App.FILE_NVM_UNPROTECTED];
        byte[] tabValue = ((this.tabNVM.Items[0] as TabItem).Content as UserControlHexEdit).Get();

        for (int i = 0; i < App.FILE_NVM_PROTECTED; i++)
        {
          dataToSave[i] = 0x00;
        }

        for (int i = 0; i < App.FILE_NVM_UNPROTECTED; i++)
        {
          dataToSave[App.FILE_NVM_PROTECTED + i] = (i < tabValue.Length ? tabValue[i] : (byte)0);
        }

        // A failed write is reported in a message box and not rethrown, so the page stays usable.
        try
        {
          File.WriteAllBytes(filename, dataToSave);
        }
        catch (Exception ex)
        {
          MessageBox.Show("Cannot save NVM: " + ex.Message);
        }
      }
    }

    /// <summary>
    /// Sets the wait cursor, which _readNVM restores when the answer arrives; the true flag marks
    /// the unprotected read whose answer then triggers the protected read.
    /// </summary>
    private void readNVM(object sender, RoutedEventArgs e)
    {
      this.StatusMessage(1, "Reading NVM...");
      this.Cursor = Cursors.Wait;
      this.oComm.ReadNVM(true, App.selectedOriga.unprotNvmStart, App.selectedOriga.unprotNvmSize, new CommandExecutedCallback(_commandCallback));
    }

    /// <summary>
    /// The selected tab decides the target; when tab 1 is selected, only the upper half of the
    /// protected area is written.
    /// </summary>
    private void writeNVM(object sender, RoutedEventArgs e)
    {
      if (this.tabNVM.SelectedIndex == 1)
      {
        this.StatusMessage(1, "Writing NVM...");
        CommandRecord cr = new CommandRecord();
        cr.code = CommandRecord.CommandCode.writeNVM;
        // Example: with protNvmSize 64, the write starts at protNvmStart + 32 and carries 32 bytes
        // taken from editor offsets 32 to 63.
        cr.address = App.selectedOriga.protNvmStart + App.selectedOriga.protNvmSize / 2u;
        cr.data = new byte[App.selectedOriga.protNvmSize / 2u];

        byte[] protectedData = ((this.tabNVM.Items[1] as TabItem).Content as UserControlHexEdit).Get();

        for (int i = 0; i < cr.data.Length; i++)
        {
          // Requires the protected editor to hold at least protNvmSize bytes; a shorter buffer
          // throws here.
          cr.data[i] = protectedData[(App.selectedOriga.protNvmSize / 2u) + i];
        }

        cr.callback = new CommandExecutedCallback(_commandCallback);
        this.oComm.Send(cr);
      }
      else
      {
        this.StatusMessage(1, "Writing NVM...");
        CommandRecord cr = new CommandRecord();
        cr.code = CommandRecord.CommandCode.writeNVM;
        // Sends the whole tab 0 content in one write starting at the unprotected area's base
        // address.
        cr.address = App.selectedOriga.unprotNvmStart;
        cr.data = ((this.tabNVM.Items[0] as TabItem).Content as UserControlHexEdit).Get();
        cr.callback = new CommandExecutedCallback(_commandCallback);
        this.oComm.Send(cr);
      }
    }

    private void IsVisibleChanged_Handler(object sender, DependencyPropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Runs on the dispatcher thread; a write error stops before the code switch, so no handler
    /// sees a lost connection, and nvmData answers are ignored.
    /// </summary>
    private void ProcessAnswer(CommandRecord cr)
    {
      if (cr.result == OrigaCommunication.OC_WR_ERROR)
      {
        this.StatusMessage(0, "Connection lost");
        this.StatusMessage(1, "Please connect again!");
        return;
      }
      switch (cr.code)
      {
        case CommandRecord.CommandCode.readVPID:
          this._readVPID(cr);
          break;

        case CommandRecord.CommandCode.uniqueID:
          this._readUniqueID(cr);
          break;

        case CommandRecord.CommandCode.writeNVM:
          this._writeNVM(cr);
          break;

        case CommandRecord.CommandCode.readUnprotectedNVM_GUI:
        case CommandRecord.CommandCode.readProtectedNVM_GUI:
          this._readNVM(cr);
          break;

        case CommandRecord.CommandCode.nvmData:
          break;

        case CommandRecord.CommandCode.lifespanRead:
          this._readLifespan(cr);
          break;

        case CommandRecord.CommandCode.lifespanDecrement:
          this._decrementLifespan(cr);
          break;

        // Error answers carry their reason in data[0]; any value other than 0xFC to 0xFF falls to
        // the default text.
        case CommandRecord.CommandCode.error:
          string msg;
          switch (cr.data[0])
          {
            case 0xFF:
              msg = "ERROR: generic error occurred by " + cr.code.ToString();
              break;

            case 0xFE:
              msg = "ERROR: command not allowed by " + cr.code.ToString();
              break;

            case 0xFD:
              msg = "ERROR: unknown command by " + cr.code.ToString();
              break;

            case 0xFC:
              msg = "ERROR: command execution failed by " + cr.code.ToString();
              break;

            default:
              msg = "ERROR: unknown error occurred by " + cr.code.ToString();
              break;
          }
          MessageBox.Show(msg);
          break;
      }
    }

    /// <summary>
    /// Shows answer bytes 4 to 11 as two reversed groups of four: uid[0..3] receive data[7..4] and
    /// uid[4..7] receive data[11..8]; a failed answer re-sends the request.
    /// </summary>
    private void _readUniqueID(CommandRecord cr)
    {
      if (cr.result == OrigaCommunication.OC_SUCCESS)
      {
        uid[0].label.Content = String.Format("{0:X2}", cr.data[7]);
        uid[1].label.Content = String.Format("{0:X2}", cr.data[6]);
        uid[2].label.Content = String.Format("{0:X2}", cr.data[5]);
        uid[3].label.Content = String.Format("{0:X2}", cr.data[4]);
        uid[4].label.Content = String.Format("{0:X2}", cr.data[11]);
        uid[5].label.Content = String.Format("{0:X2}", cr.data[10]);
        uid[6].label.Content = String.Format("{0:X2}", cr.data[9]);
        uid[7].label.Content = String.Format("{0:X2}", cr.data[8]);
      }
      else
      {
        _command_uniqueID();
      }
    }

    /// <summary>
    /// Converts the answer data with Util.ConvertBytes into the counter and shows it in decimal; a
    /// failed answer re-sends the read.
    /// </summary>
    private void _readLifespan(CommandRecord cr)
    {
      if (cr.result == OrigaCommunication.OC_SUCCESS)
      {
        this.lifeSpan = Util.ConvertBytes(cr.data, 4, 0);
        this.textBoxLifespan.Text = lifeSpan.ToString();
      }
      else
      {
        _command_readLifespan();
      }
    }

    /// <summary>
    /// Re-reads the counter whatever the outcome, so the box shows the device's value after both
    /// success and failure.
    /// </summary>
    private void _decrementLifespan(CommandRecord cr)
    {
      this._command_readLifespan();
      if (cr.result != OrigaCommunication.OC_SUCCESS)
      {
        MessageBox.Show("An error occurred by decrementing the lifespan counter!");
      }
    }

    private void _readNVM(CommandRecord cr)
    {
      this.Cursor = Cursors.Arrow;
      if (cr.result == OrigaCommunication.OC_SUCCESS)
      {
        // The unprotected answer chains the protected read, so one Read click refreshes both
        // tabs.
        if (cr.code == CommandRecord.CommandCode.readUnprotectedNVM_GUI)
        {
          ((this.tabNVM.Items[0] as TabItem).Content as UserControlHexEdit)
            .InitContent(NvmPageType.unprotectedNVM, 0x0000, 0x0000, (uint)cr.data.Length);
          ((this.tabNVM.Items[0] as TabItem).Content as UserControlHexEdit)
            .Set(cr.data);
          this.oComm.ReadNVM(
            false
            , App.selectedOriga.protNvmStart
            , App.selectedOriga.protNvmSize
            , new CommandExecutedCallback(_commandCallback));
        }
        else
        {
          // Switches to tab 1 before filling it and restores the previous selection afterwards, so
          // the user stays on the tab they were viewing.
          int selTab = this.tabNVM.SelectedIndex;
          if (selTab == 0)
          {
            this.tabNVM.SelectedIndex = 1;
            Thread.Sleep(100);
          }
          // Needs at least eight answer bytes, because the labels mirror the first eight bytes of
          // the protected area.
          for (int i = 0; i < 8; i++)
          {
            this.nvm[i].label.Content = String.Format("{0:X2}", cr.data[i]);
          }
          ((this.tabNVM.Items[1] as TabItem).Content as UserControlHexEdit)
            .InitContent(NvmPageType.unprotectedNVM, 
            cr.address, 
            0x0000, 
            (uint)cr.data.Length);
          ((this.tabNVM.Items[1] as TabItem).Content as UserControlHexEdit)
            .Set(cr.data);
          ((this.tabNVM.Items[1] as TabItem).Content as UserControlHexEdit)
            .SetLockedArea(24);
          this.tabNVM.SelectedIndex = selTab;
        }
        this.StatusMessage(1, "NVM read successful");
      }
      else
      {
        // A failed answer re-issues the same read, unprotected or protected, with the same area
        // bounds.
        if (cr.code == CommandRecord.CommandCode.readUnprotectedNVM_GUI)
        {
          this.oComm.ReadNVM(
            true
            , App.selectedOriga.unprotNvmStart
            , App.selectedOriga.unprotNvmSize
            , new CommandExecutedCallback(_commandCallback));
        }
        else
        {
          this.oComm.ReadNVM(
            false
            , App.selectedOriga.protNvmStart
            , App.selectedOriga.protNvmSize
            , new CommandExecutedCallback(_commandCallback));
        }
      }
    }

    /// <summary>
    /// After a successful write, the answer's address chooses the re-read: address 0x0000 reloads
    /// the unprotected area and any other address reloads the protected area, so the tabs show what
    /// the device now holds.
    /// </summary>
    private void _writeNVM(CommandRecord cr)
    {
      if (cr.result == OrigaCommunication.OC_SUCCESS)
      {
        this.StatusMessage(1, "NVM written successful");
        if (cr.address == 0x0000)
        {
          this.oComm.ReadNVM(
            true
            , App.selectedOriga.unprotNvmStart
            , App.selectedOriga.unprotNvmSize
            , new CommandExecutedCallback(_commandCallback));
        }
        else
        {
          this.oComm.ReadNVM(
            false
            , App.selectedOriga.protNvmStart
            , App.selectedOriga.protNvmSize
            , new CommandExecutedCallback(_commandCallback));
        }
        this.StatusMessage(1, "NVM write successful");
      }
      else
      {
        MessageBox.Show("Cannot write unprotected NVM!");
      }
    }

    /// <summary>
    /// Keeps the answer array itself and needs at least four bytes; each ID is shown high byte
    /// first, taking bytes 1, 0 for VID and 3, 2 for PID.
    /// </summary>
    private void _readVPID(CommandRecord cr)
    {
      if (cr.result == OrigaCommunication.OC_SUCCESS)
      {
        this.vid_pid = cr.data;
        this.vid0.label.Content = String.Format("{0:X2}", vid_pid[1]);
        this.vid1.label.Content = String.Format("{0:X2}", vid_pid[0]);
        this.pid0.label.Content = String.Format("{0:X2}", vid_pid[3]);
        this.pid1.label.Content = String.Format("{0:X2}", vid_pid[2]);
      }
      else
      {
        _command_readVPID();
      }
    }

    /// <summary>
    /// BeginInvoke queues the current handler list on the page's dispatcher, so handlers run later
    /// on that thread and may touch controls; with no subscribers the answer is dropped.
    /// </summary>
    private void _commandCallback(CommandRecord cr)
    {
      if (this.commandEvent != null)
      {
        this.Dispatcher.BeginInvoke(this.commandEvent, new object[] { cr });
      }
    }

    /// <summary>
    /// The command builders share one pattern: set the code, data and address 0, and route the
    /// answer back through _commandCallback.
    /// </summary>
    private void _command_readVPID()
    {
      CommandRecord cr = new CommandRecord();
      cr.code = CommandRecord.CommandCode.readVPID;
      cr.data = null;
      cr.address = 0;
      cr.callback = new CommandExecutedCallback(_commandCallback);
      this.oComm.Send(cr);
    }

    private void _command_uniqueID()
    {
      CommandRecord cr = new CommandRecord();
      cr.code = CommandRecord.CommandCode.uniqueID;
      cr.data = new byte[1] { (byte)this.selectedORIGA };
      cr.address = 0;
      cr.callback = new CommandExecutedCallback(_commandCallback);
      this.oComm.Send(cr);
    }

    private void _command_readLifespan()
    {
      CommandRecord cr = new CommandRecord();
      cr.code = CommandRecord.CommandCode.lifespanRead;
      cr.data = null;
      cr.address = 0;
      cr.callback = new CommandExecutedCallback(_commandCallback);
      this.oComm.Send(cr);
    }

    private void _command_decrementLifespan()
    {
      CommandRecord cr = new CommandRecord();
      cr.code = CommandRecord.CommandCode.lifespanDecrement;
      cr.data = null;
      cr.address = 0;
      cr.callback = new CommandExecutedCallback(_commandCallback);
      this.oComm.Send(cr);
    }

    /// <summary>
    /// Sends the three identity reads once and pauses 100 ms after each send; setting contentValid
    /// first keeps a repeated visibility change from sending them again.
    /// </summary>
    private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (!this.contentValid)
      {
        this.contentValid = true;
        this._command_readVPID();
        Thread.Sleep(100);
        this._command_uniqueID();
        Thread.Sleep(100);
        this._command_readLifespan();
        Thread.Sleep(100);
      }
    }
  }
}
