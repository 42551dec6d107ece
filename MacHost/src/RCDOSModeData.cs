using System;
using System.Security;
using System.IO;

namespace MacHost
{
    public class RCDOSModeData
    {
        // protocol versions
        public const int PROTOCOLVERSION_SCREENDISPLAY_PROXY610_SSP2007 = 98;     // ProxY 6.10 SSP2007
        public static readonly int DOSMODE_WINDOWWIDTH = 80;
        public static readonly int DOSMODE_WINDOWHEIGHT_MIN = 10;
        public static readonly int DOSMODE_MAXMESSAGEROWS = 4;

        static readonly byte CMD_ROWDATA = 0;                     // Data Index of at least 02h  4bytes+data
        static readonly byte CMD_TEXTMODE    = 0xf0;              // Initialize Text Mode receiver
        static readonly byte CMD_EOS  = 3;                        // End of Screen Update session

        class DOS_ROWDATA
        {
            public byte byCmd = CMD_ROWDATA;      /* cmd type = DISPLAYCPY_CMD_ROWDATA */
            public byte row = 255;                /*  255  (disp line) */
            public byte[] data = new byte[ DOSMODE_WINDOWWIDTH * 2 ];

            // ctor
            public DOS_ROWDATA()
            {
            }
        }

        int actualWindowHeight;
        DOS_ROWDATA[] RowDataMsg;
        DOS_ROWDATA RowDataBlank;

        //ctor
        public RCDOSModeData()
        {
            actualWindowHeight = 0;
            RowDataMsg = new DOS_ROWDATA[DOSMODE_MAXMESSAGEROWS];
            for (int i = 0; i < RowDataMsg.Length; i++)
            {
                RowDataMsg[i] = new DOS_ROWDATA ();
            }
            RowDataBlank = new DOS_ROWDATA ();
        }

        public int ActualProtocol
        {
            get { return PROTOCOLVERSION_SCREENDISPLAY_PROXY610_SSP2007; }
        }

        public void InitializeDOSMessageBuffer(string msg, byte lTextAttr = 0x4f, byte lBackAttr = 0x07)
        {
            byte byCharSpace = Convert.ToByte(' ');
            string[] lines = msg.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            actualWindowHeight = DOSMODE_WINDOWHEIGHT_MIN + Math.Min(lines.Length, DOSMODE_MAXMESSAGEROWS);

            for (int j = 0; j < RowDataBlank.data.Length; j += 2)
            {
                RowDataBlank.data[j] = byCharSpace;
                RowDataBlank.data[j + 1] = lBackAttr;
            }

            for (int i = 0; i < Math.Min(lines.Length, DOSMODE_MAXMESSAGEROWS); i++)
            {
                RowDataMsg[i].row = (byte)(DOSMODE_WINDOWHEIGHT_MIN / 2 + i);
                int lenstr = Math.Min(DOSMODE_WINDOWWIDTH, lines[i].Length);
                int lenspc = (DOSMODE_WINDOWWIDTH - lenstr) / 2;
                int k = 0;
                for (int j = 0; j < lenspc; j++)
                {
                    RowDataMsg[i].data[k++] = byCharSpace;
                    RowDataMsg[i].data[k++] = lBackAttr;
                }
                for (int j = 0; j < lenstr; j++)
                {
                    RowDataMsg[i].data[k++] = Convert.ToByte(lines [i] [j]);
                    RowDataMsg[i].data[k++] = lTextAttr;
                }
                lenspc = DOSMODE_WINDOWWIDTH - lenspc - lenstr;
                for (int j = 0; j < lenspc; j++)
                {
                    RowDataMsg[i].data[k++] = byCharSpace;
                    RowDataMsg[i].data[k++] = lBackAttr;
                }
            }

        }

        public void WriteDOSMessageBuffer (BinaryWriter writer)
        {
            if (writer == null)
                return;
            WriteTextModeMsg (writer);
            WriteTextData (writer);
            WriteEOSMsg (writer);
        }

        /*
 * Write text (resizing and attribute) Command Message
 */
        private void WriteTextModeMsg(BinaryWriter writer)
        {
            byte[] CreateMsg = new byte[5] { CMD_TEXTMODE, // byCmd  = DISPLAYCPY_CMD_TEXTMODE
		        0x03, 			                            // dwDrawStyle (CHAR_DRAW_CONVENTIONAL)
		        (byte)(RCDOSModeData.DOSMODE_WINDOWWIDTH),	// CharX : number of chars in horiz
		        (byte)actualWindowHeight,	                // CharY : number of chrs in vertical
                0x00			                            // Pad
            };

            writer.Write(CreateMsg);
        }
        /*
 * Write Text (Character) Command Message
 */
        private void WriteTextData(BinaryWriter writer)
        {
            for (int y = 0; y < actualWindowHeight; y++)
            {
                bool dataWritten = false;
                for (int i = 0; i < RCDOSModeData.DOSMODE_MAXMESSAGEROWS; i++)
                {
                    if (RowDataMsg [i].row == (byte)y)
                    {
                        WriteTextLine(writer, RowDataMsg [i]);
                        dataWritten = true;
                        break;
                    }
                }
                if (!dataWritten)
                {
                    RowDataBlank.row = (byte)y;
                    WriteTextLine(writer, RowDataBlank);
                }
            }
        }

        private void WriteTextLine(BinaryWriter writer, DOS_ROWDATA line)
        {
            writer.Write(line.byCmd);
            writer.Write(line.row);
            writer.Write(line.data);
        }

        private void WriteEOSMsg(BinaryWriter writer)
        {
            writer.Write(RCDOSModeData.CMD_EOS);
        }
    }
}
