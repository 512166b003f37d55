using System;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// This class is the object version of a Modbus point. It is used if the driver is nested, ie: a larger driver initiates
/// ModBus server driver requests by making a call will be addressed to the Modbus server driver class via an RunProcessMethod 
/// call by the driver class (or one nested within). This method passes an XDocument as a parameter with all the relevant 
/// transaction information. The class reads the information from the XDocument.
/// </summary>
namespace com.DradaDor.Modbus
{
    [Serializable]
    public class CMbPoint
    {
        /// <summary>
        /// Each instance builds its own document, so setter edits stay with that point. The setters
        /// reach GatStr4 through obj/pointStructure by element name, so renaming or removing those
        /// elements makes them throw NullReferenceException.
        /// </summary>
        public XDocument obxMbPoint = new XDocument(
                    new XComment("qci:Point, this is a structure to be created in the Points_Table"),
                    new XElement("obj",
                        new XAttribute("href", "qci:Point"),
                        new XAttribute("is", "qci:Point"),
                        new XElement("pointStructure",
                            new XElement("LonIsDigital", "0"),
                            new XElement("LogicName", "?"),
                            new XElement("LonDigON", "?"),
                            new XElement("LonDigOFF", "?"),
                            new XElement("GatType", "-1"),
                            new XElement("GatStr1", "s1"),
                            new XElement("GatStr2", "s2"),
                            new XElement("GatStr3", "s3"),
                            new XElement("GatStr4", "s4"),
                            new XElement("GatStr5", "s5"),
                            new XElement("GatInt1", "11"),
                            new XElement("GatInt2", "22"),
                            new XElement("GatInt3", "33"),
                            new XElement("GatBool1", "1"),
                            new XElement("EngUnits", "myUnits"),
                            new XElement("EndOfPoint", "")
                        )
                    )
    );

        /// <summary>
        /// A ushort covers the whole TCP port range, 0 to 65535.
        /// </summary>
        private ushort tcpPort;
        /// <summary>
        /// TCP Port Number
        /// </summary>
        public ushort TcpPort
        {
            get { return tcpPort; }
            set { tcpPort = value; }
        }

        private string ipAddress;
        /// <summary>
        /// TCP Address as a string : IP address of the remote object
        /// </summary>
        public string tcpIpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        private string serialPortName;
        /// <summary>
        /// Serial Port Name, ie "COM1"
        /// </summary>
        private string comPortName
        {
            get { return serialPortName; }
            set { serialPortName = value; }
        }

        private byte slaveId;
        /// <summary>
        /// ModBus Slave Number assigned (if RTU mode)
        /// </summary>
        private byte slaveNumber
        {
            get { return slaveId; }
            set { slaveId = value; }
        }

        /// <summary>
        /// False by default, matching the big-endian register order of the Modbus standard.
        /// </summary>
        private bool littleEndian=false;
        private bool isLittleEndian
        {
            get { return littleEndian; }
            set { littleEndian = value; }
        }


        /// <summary>
        /// Milliseconds held in a ushort, so at most 65535, about 65.5 seconds.
        /// </summary>
        private ushort timeoutMsec;
        /// <summary>
        /// ModBus timeout in msec
        /// </summary>
        private ushort timeout
        {
            get { return timeoutMsec; }
            set { timeoutMsec = value; }
        }

        private ushort memoryOffset;
        /// <summary>
        /// Memory Address Offset - added to memory address, default is 0
        /// </summary>
        private ushort addressOffset
        {
            get { return memoryOffset; }
            set { memoryOffset = value; }
        }

        /// <summary>
        /// The initial 3 lives only in this field. GatStr4 keeps its template text "s4" until
        /// ReadFunction is assigned.
        /// </summary>
        private ushort readFunction=3;
        /// <summary>
        /// ModBus Remote Read Function code
        /// </summary>
        public ushort ReadFunction
        {
            get { return readFunction; }
            set { readFunction = value;   
                // GatStr4 gets the function code joined with the readParams field, not the
                // ReadParams property. Setting 4 with the default gives "4,0,0".
                obxMbPoint.Element("obj").Element("pointStructure").Element("GatStr4").Value = value + "," + this.readParams; }
        }

        private string readParams = "0,0";
        private string readParamsText;
        /// <summary>
        /// ModBus Remote Read Parameters: MemoryAddress,#of Bytes
        /// </summary>
        private string ReadParams
        {
            get { return readParamsText; }
            set { readParamsText = value; }
        }

        private string writeParamsText;
        /// <summary>
        /// ModBus Write Params as a string: This field holds a string with ModBus write parameters,
        /// formatted as follows: Function#,StartAddress,Quanitity,NumberOfBytesToFollow,Value1,Value2...ValueN
        /// Example:Function2,100,8,2,00,14 would read 8 coils starting at address 100
        /// </summary>
        private string writeParams
        {
            get { return writeParamsText; }
            set { writeParamsText = value; }
        }

        private string readArgsText;
        /// <summary>
        /// Holds a string of the parameters to be sent to the remote target (modbus) along with a read command
        /// This string is checked to see if such calls need to be made.
        /// </summary>
        private string readArgs
        {
            get { return readArgsText; }
            set { readArgsText = value; }
        }

        private string writeArgsText;
        /// <summary>
        /// Holds a string of the parameters to be sent to the remote target (modbus) along with a write command
        /// This string is checked to see if such is called for.
        /// </summary>
        private string writeArgs
        {
            get { return writeArgsText; }
            set { writeArgsText = value; }
        }

        private int baud;
        /// <summary>
        /// Serial Baud Rate
        /// </summary>
        private int baudRate
        {
            get { return baud; }
            set { baud = value; }
        }

        private int parityBits;
        /// <summary>
        /// Serial Parity in encoded form:
        /// Bit0=Enable;Bit1=Even-Odd, Bit2=Space-Mark;Bit3=+=-15Bits-7Bits;
        /// Bit 4=OddAddressSet;Bit 5 - OddAddressMark;Bit 6 - OddAddressError;Bit 7 - OddAddressOdd
        /// Bit 8=oddChecking;Bit9=Send even address with odd parity
        /// Bit10 = PadParity(default is false)
        /// </summary>
        private int parity
        {
            get { return parityBits; }
            set { parityBits = value; }
        }

        private byte stopBitCount;
        /// <summary>
        /// Serial Stop Bits, ie 1 stop bit. Allowed values are 1,2
        /// </summary>
        private byte stopBits
        {
            get { return stopBitCount; }
            set { stopBitCount = value; }
        }

    }//Class
}//Namespace
