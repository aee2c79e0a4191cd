/*
 * Lists the supported serial baud rates, each valued at its bits per second.
 */
namespace SyneZo.DataCollection
{
    public enum BaudRates { BR1200 = 1200, BR2400 = 2400, BR4800 = 4800, BR9600 = 9600, BR19200 = 19200, BR38400 = 38400, BR57600 = 57600, BR115200 = 115200 }

}
