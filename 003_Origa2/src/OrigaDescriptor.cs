/*
 * Maps a device type to the start address and size of its protected and unprotected NVM regions.
 * Every getter switches on the stored type and falls back to 0xffff when the type is neither
 * ORIGA1 nor ORIGA2. IsValid distinguishes a known type from UNKNOWN. App creates instances at
 * startup and in Select.
 */
using System;

namespace Origa2
{
  /// <summary>
  /// descriptor class for various ORIGA 1,2 settings
  /// </summary>
  public class OrigaDescriptor
  {
    public enum OrigaType 
    {
      UNKNOWN = 0,
      ORIGA1  = 1,
      ORIGA2  = 2 
    };

    private OrigaType   type;        

    public OrigaDescriptor(OrigaType type)
    {
      this.type = type;
    }

    public UInt32 protNvmStart
    {
      get {
        // 0xffff marks UNKNOWN, so callers should check IsValid before using any address or size.
        UInt32 rc = 0xffff;
        switch (this.type)
        {
          case OrigaType.ORIGA1:
            rc = 0x140;
            break;
          case OrigaType.ORIGA2:
            rc = 0x400;
            break;
        }
        return rc;
      }
    }

    /// <summary>
    /// ORIGA1 protected region is 0x140 plus 48, ending before 0x170; ORIGA2 is 0x400 plus 512,
    /// ending before 0x600.
    /// </summary>
    public UInt32 protNvmSize
    {
      get {
        UInt32 rc = 0xffff;
        switch (this.type)
        {
          case OrigaType.ORIGA1:
            rc = 48;
            break;
          case OrigaType.ORIGA2:
            rc = 512;
            break;
        }
        return rc;
      }
    }

    /// <summary>
    /// Both types start at 0, so ORIGA2's unprotected 512 (0 to 0x1FF) lies below its protected
    /// region at 0x400.
    /// </summary>
    public UInt32 unprotNvmStart
    {
      get {
        UInt32 rc = 0xffff;
        switch (this.type)
        {
          case OrigaType.ORIGA1:
            rc = 0x0;
            break;
          case OrigaType.ORIGA2:
            rc = 0x0;
            break;
        }
        return rc;
      }
    }

    public UInt32 unprotNvmSize
    {
      get {
        UInt32 rc = 0xffff;
        switch (this.type)
        {
          case OrigaType.ORIGA1:
            rc = 64;
            break;
          case OrigaType.ORIGA2:
            rc = 512;
            break;
        }
        return rc;
      }
    }

    public bool IsOriga1
    {
      get { return this.type == OrigaType.ORIGA1; }
    }

    public bool IsOriga2
    {
      get { return this.type == OrigaType.ORIGA2; }
    }

    public bool IsValid
    {
      get { return this.type != OrigaType.UNKNOWN; }
    }

  }
}
