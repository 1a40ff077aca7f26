using System;
using System.Linq;

/// <summary class="HexValue">
/// Simple class that automatically generates a random value. To get a hex value of 1..255
/// </summary>
namespace Origa2
{
  public class HexValue
  {
    static int Seed = 4711;

     private string hexString;
     private byte hexByte;

     /// <summary>
     /// generated a hex string from 1..255.
     /// </summary>
     public HexValue()
     {
       Random rand = new Random();
       // Only the low byte of the seed is kept. Zero is bumped to 1, so the value is always
       // 1..255. Example: 11264 is 0x2C00, its low byte is 0, so it becomes 11265 and the string
       // is "01".
       Seed = rand.Next(11111,33333);
       if ( (Seed & 0xff) == 0 ) Seed++;
       this.hexByte = (byte) (Seed & 0xff);
       this.hexString = string.Format("{0:X2}",this.hexByte);
     }

     /// get or set the internal byte value
     public byte ValueHex
     {
         get { return this.hexByte; }
         set { this.hexByte = value; }
     }

     /// get or set the internal string value
     public string Value
     {
         get { return this.hexString; }
         set { this.hexString = value; }
     }

     /// return the internal hex value string representation
     /// </summary>
     /// <returns>string</returns>
     public override string ToString()
     {
        return this.hexString;
     }
  }

}
