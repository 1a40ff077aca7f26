using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Origa2
{
  public class HexValidationRule : ValidationRule
  {  
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {    
      // Only the first item of the binding group is checked. If that item is not a HexLine, the
      // input is accepted.
      HexLine hexLine = (value as BindingGroup).Items[0] as HexLine;
      if (hexLine != null)
      {
         int cell=0;
         foreach (string hexString in hexLine.SVal)
         {
            string hVal = hexString ?? "";

            // Empty and one-character entries are padded to two digits. For example, "" becomes
            // "00" and "A" becomes "0A". Longer entries are rejected. A cell never assigned (null,
            // as HexLine's constructor leaves it) counts as empty, like its byte value 0.
            switch (hVal.Length)
            {
              case 0:
                hVal = "00";
                break;
              case 1:
                hVal = "0" + hVal;
                break;
              default:
                break;
            }
            if (hVal.Length > 2)
              return new ValidationResult(false, string.Format("[{0}] : hex value to long", cell ));

            // Upper-casing lets lower-case digits such as "ff" pass IsHex.
            hVal = hVal.ToUpper();
            foreach (char c in hVal)
            {
              if (!IsHex(c))
                return new ValidationResult(false, string.Format("[{1}] : '{0}' is not a hex number", c, cell));
            }
            // The index in error messages counts entries in SVal, starting at 0.
            cell++;
         }
      }
      return ValidationResult.ValidResult;
    }

    private bool IsHex(char c)
    {
      if ((c >= '0') && (c <= '9'))
        return true;
      if ((c >= 'A') && (c <= 'F'))
        return true;
      return false;
    }

  }
}
