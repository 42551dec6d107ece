using System;
using System.Runtime.InteropServices;

using Proxy.Mono.Utility.PrxLog;

namespace MacHost
{
public class RCMacNativeCapturing
{
    public struct prxcap_attr_t
    {
        public int protocol_version;
        public int codec_id;
        public int compression_rate;
        public int refresh_rate;
    }

    // picture encodings
    public const int PRXCAP_PICTURETYPE_JPEG = 3;
    public const int PRXCAP_PICTURETYPE_HEXTILE = 5;

    // protocol versions
    public const int PROTOCOLVERSION_SCREENDISPLAY_PROXY610_SSP2007 = 98;     // ProxY 6.10 SSP2007

    // error codes
    public const int ETIMEDOUT = 60;            // from errno.h

    public enum prxcap_errors
    {
        PRXCAP_ERR_SYSTEM           = 1001,
        PRXCAP_ERR_CAPTURING        = 1002,
        PRXCAP_ERR_CLOSED           = 1003,
        PRXCAP_BAD_PARAMS           = 1004,
    };

    // message format
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct prxcap_msg_t
    {
        public int  size;
        public prxcap_opcode_t opcode;
    }

    public const int  PRXCAP_ERR_CLOSED   = 1003;
    public const int  prxcap_msg_header_size= 8;

    public enum prxcap_opcode_t
    {
        PRXCAP_OP_NONE         = 0,
        PRXCAP_OP_ERROR        = 1,
        PRXCAP_OP_CHECKPOINT   = 2,
        PRXCAP_OP_SCREEN_DATA  = 3,
        PRXCAP_OP_SCREEN_COMPLETED  = 4,
    };

    [DllImport("libprxcapturing", CharSet = CharSet.Ansi)]
    public extern static int prxcap_load();

    [DllImport("libprxcapturing")]
    public extern static int prxcap_unload();

    [DllImport("libprxcapturing")]
    public extern static int prxcap_start( ref prxcap_attr_t attr, bool wake_screen );

    [DllImport("libprxcapturing")]
    public extern static int prxcap_has_data(int wait_ms);

    [DllImport("libprxcapturing")]
    public extern static int prxcap_read_no_wait(byte[] dest, int offset, int space_avail, ref int ret_size);

    [DllImport("libprxcapturing")]
    public extern static int prxcap_set_attr(ref prxcap_attr_t attr, bool refresh);


    [DllImport("libprxcapturing")]
    public extern static int prxcap_refresh();


    [DllImport("libprxcapturing")]
    public extern static int prxcap_stop();

    [DllImport ("libprxcapturing")]
    public extern static void prxcap_trigger_screen_recording();

    [DllImport ("libprxcapturing")]
    public extern static int prxcap_post_keyboard_event(UInt16 ax, UInt16 bx);

    [DllImport ("libprxcapturing")]
    public extern static int prxcap_post_mouse_event(UInt16 ax, UInt16 bx,UInt16 cx,UInt16 dx);

    public static void LoadNativeComponents ()
    {
        prxcap_load();
    }

    public static void UnloadNativeComponents ()
    {
        prxcap_unload ();
    }

    public RCMacNativeCapturing(int screen_buffer_size)
    {
        Log.WriteInfo(LogMask.LOG_CAPTURING, "ProxyCapturing Buffer size: {0}", screen_buffer_size);

        out_buffer_size_ = screen_buffer_size;
        out_data_buffer_ = new byte[out_buffer_size_];
    }

    public int ActualProtocol
    {
        get { return PROTOCOLVERSION_SCREENDISPLAY_PROXY610_SSP2007; }
    }
    public CapturingProfile CurrentCapturingProfile { get; private set; }
    public bool Start(CapturingProfile profile, bool wake_screen)
    {
        Log.WriteInfo(LogMask.LOG_CAPTURING, "Start Profile key: {0}, capturing rate: {1}, compression rate: {2}. Wake screen: {3}", profile.Key, profile.RefreshRate, profile.CompressionRate, wake_screen);

        if(Running)
        {
            Log.WriteWarning(LogMask.LOG_CAPTURING, "Start Capturing is already running");
            return true;
        }
        Reset();
        
        CurrentCapturingProfile = profile;

        prxcap_attr_t attr;
        attr.protocol_version = ActualProtocol;
        attr.codec_id = PRXCAP_PICTURETYPE_JPEG;
        attr.compression_rate = profile.CompressionRate;
        attr.refresh_rate = profile.RefreshRate;

        if (prxcap_start(ref attr, wake_screen) != 0) return false;

        Running = true;
        return true;
    }

    public void Stop()
    {
        Log.WriteInfo(LogMask.LOG_CAPTURING, "Stop Called");
        if(!Running)
        {
            Log.WriteWarning(LogMask.LOG_CAPTURING, "Stop Capturing is not running");
            return;
        }
        prxcap_stop();

        Reset();
        Running = false;
    }
    public void Refresh()
    {
        Log.WriteInfo(LogMask.LOG_CAPTURING, "Refresh Called");
        if(!Running)
        {
            Log.WriteWarning(LogMask.LOG_CAPTURING, "Refresh Capturing is not running");
            return;
        }
        prxcap_refresh();
    }
    public void RefreshCapturingProfile(CapturingProfile profile)
    {
        Log.WriteInfo(LogMask.LOG_CAPTURING, "RefreshCapturingProfile Profile key: {0}, capturing rate: {1}, compression rate: {2}", profile.Key, profile.RefreshRate, profile.CompressionRate);

        if(!Running)
        {
            Log.WriteWarning(LogMask.LOG_CAPTURING, "RefreshCapturingProfile Capturing is not running");
            return;
        }
        CurrentCapturingProfile = profile;

        prxcap_attr_t attr;
        attr.protocol_version = ActualProtocol;
        attr.codec_id = PRXCAP_PICTURETYPE_JPEG;
        attr.compression_rate = profile.CompressionRate;
        attr.refresh_rate = profile.RefreshRate;

        prxcap_set_attr(ref attr, true);
    }

    public prxcap_opcode_t ReadScreenData(byte[] buffer, int offset, int space_avail, ref int data_read)
    {
        data_read = 0;
        if (!Running) {
            Log.WriteError (LogMask.LOG_CAPTURING, "ReadScreenData Error: Capturing is not running");
            return prxcap_opcode_t.PRXCAP_OP_ERROR;
        }
        // read out_current_header_
        if (out_current_header_.opcode == prxcap_opcode_t.PRXCAP_OP_NONE) {
            if (ReadMessageHeader () == prxcap_opcode_t.PRXCAP_OP_ERROR) {
                Log.WriteError (LogMask.LOG_CAPTURING, "ReadScreenData Error: Capturing module returns error");
                return prxcap_opcode_t.PRXCAP_OP_ERROR;
            }
        }

        switch (out_current_header_.opcode) {
        case prxcap_opcode_t.PRXCAP_OP_CHECKPOINT:
            Log.WriteInfo (LogMask.LOG_CAPTURING, "ReadScreenData Capturing module returns 'checkpoint'");
            ResetCurrentHeader ();
            return prxcap_opcode_t.PRXCAP_OP_CHECKPOINT;
        case prxcap_opcode_t.PRXCAP_OP_SCREEN_COMPLETED:
            Log.WriteInfo (LogMask.LOG_CAPTURING, "ReadScreenData Capturing module returns 'screen completed'");
            ResetCurrentHeader ();
            return prxcap_opcode_t.PRXCAP_OP_SCREEN_COMPLETED;
        case prxcap_opcode_t.PRXCAP_OP_SCREEN_DATA:
            return ReadDataFromInternalBuffer (buffer, offset, space_avail, ref data_read);
        default:
            Log.WriteError (LogMask.LOG_CAPTURING, "ReadScreenData Error: Capturing module returns unknown opcode: {0}", out_current_header_.opcode);
            ResetCurrentHeader ();
            return prxcap_opcode_t.PRXCAP_OP_ERROR;
        }
    }

    public prxcap_opcode_t ProcessMessage(byte[] buffer, int shift, int size, int header_size)
    {
        int data_size = size - header_size;

        byte MsgCode = buffer [shift];
        switch (MsgCode) {
            // Keyboard event
            case REQ_WIN_KEYBD_EVENT:
            if (data_size < 4) {
                Log.WriteError (LogMask.LOG_CAPTURING_TRAFFIC, "ProcessMessage Error: Keyboard event message size {0} is less then 4.", data_size);
                return prxcap_opcode_t.PRXCAP_OP_ERROR;
            }
            UInt16 ax_keyb = Utilities.ReadWordData (buffer, shift + header_size);
            UInt16 bx_keyb = Utilities.ReadWordData (buffer, shift + header_size + 2);
                Log.WriteDebug (LogMask.LOG_CAPTURING_TRAFFIC, "ProcessMessage Keyaboard event ax: 0x{0:x4}, bx: 0x{1:x4}", ax_keyb, bx_keyb);
            prxcap_post_keyboard_event (ax_keyb, bx_keyb);
                break;
            // Mouse event
            case REQ_WIN_MOUSE_EVENT:
            if (data_size < 8) {
                Log.WriteError (LogMask.LOG_CAPTURING_TRAFFIC, "ProcessMessage Error: Mouse event message size {0} is less then 8.", data_size);
                return prxcap_opcode_t.PRXCAP_OP_ERROR;
            }
            UInt16 ax_mouse = Utilities.ReadWordData (buffer, shift + header_size);
            UInt16 bx_mouse = Utilities.ReadWordData(buffer, shift + header_size + 2);
            UInt16 cx_mouse = Utilities.ReadWordData(buffer, shift + header_size + 4);
            UInt16 dx_mouse = Utilities.ReadWordData(buffer, shift + header_size + 6);
            Log.WriteDebug (LogMask.LOG_CAPTURING_TRAFFIC, "ProcessMessage Mouse event ax: 0x{0:x4}, bx: 0x{1:x4}, cx: 0x{2:x4}, dx: 0x{3:x4}", ax_mouse, bx_mouse, cx_mouse, dx_mouse);
            prxcap_post_mouse_event(ax_mouse, bx_mouse, cx_mouse, dx_mouse);
                break;
        }
        return prxcap_opcode_t.PRXCAP_OP_NONE;

    }
    
    private byte[] out_data_buffer_;
    private int out_buffer_size_;
    private int out_data_in_buffer_;
    private int out_data_offset_;

    private int out_message_size_left_;
    private bool out_read_header_ = true;
    private prxcap_msg_t out_current_header_;

    public bool Running { get { return running_; } private set { running_ = value; } }
    private bool running_ = false;

    public const byte REQ_WIN_KEYBD_EVENT = 17;
    public const byte REQ_WIN_MOUSE_EVENT = 18;

    public int MessageSizeLeftInBuffer
    {
        get { return (out_current_header_.opcode == prxcap_opcode_t.PRXCAP_OP_SCREEN_DATA) ? Math.Min(out_message_size_left_, out_data_in_buffer_) : 0; }
    }
    

    public int LastError { get { return last_error_; } private set { last_error_ = value; Log.WriteError(LogMask.LOG_CAPTURING, "LastError set: {0}", last_error_); } }
    private int last_error_ = 0;

    private Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;
    private Proxy.Mono.Utility.PrxLog.InstanceLogger Log
    {
        get
        {
            if(instanceLogger == null)
            {
                instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger(Debug.Log, this);
            }
            return instanceLogger;
        }
    }



    private prxcap_opcode_t ReadDataFromInternalBuffer(byte[] buffer, int offset, int space_avail, ref int data_read)
    {
        if (out_current_header_.opcode != prxcap_opcode_t.PRXCAP_OP_SCREEN_DATA) return prxcap_opcode_t.PRXCAP_OP_ERROR;

        if (out_data_in_buffer_ == 0)
        {
            if (!ReadDataToInternalBuffer()) {
                Log.WriteError (LogMask.LOG_CAPTURING, "ReadDataFromInternalBuffer Error: Cannot read from capturing module");
                return prxcap_opcode_t.PRXCAP_OP_ERROR;
            }
        }

        prxcap_opcode_t ret_code = out_current_header_.opcode;

        int to_read = Math.Min(space_avail, MessageSizeLeftInBuffer);

        Array.Copy(out_data_buffer_, out_data_offset_, buffer, offset, to_read);
        out_message_size_left_ -= to_read;
        out_data_in_buffer_ -= to_read;
        out_data_offset_ += to_read;
        if (out_message_size_left_ == 0) ResetCurrentHeader();
        data_read += to_read;
        return ret_code;
    }

    private prxcap_opcode_t ReadMessageHeader()
    {
        OptimizeBuffer();
        if(!out_read_header_)
            return prxcap_opcode_t.PRXCAP_OP_ERROR;
        while (out_data_in_buffer_ < prxcap_msg_header_size) { if(!ReadDataToInternalBuffer()) {
                Log.WriteError (LogMask.LOG_CAPTURING, "ReadMessageHeader Error: Cannot read from capturing module");
                return prxcap_opcode_t.PRXCAP_OP_ERROR;
            }
        }
        out_current_header_.size = (int)Utilities.ReadDWordData(out_data_buffer_, 0);
        out_current_header_.opcode = (prxcap_opcode_t)Utilities.ReadDWordData(out_data_buffer_, 4);

        out_data_in_buffer_ -= prxcap_msg_header_size;
        out_data_offset_ += prxcap_msg_header_size;

        out_read_header_ = false;
        if (out_current_header_.opcode == prxcap_opcode_t.PRXCAP_OP_SCREEN_DATA)
        {
            out_message_size_left_ = out_current_header_.size - prxcap_msg_header_size;
        }
        return out_current_header_.opcode;
    }


    private bool ReadDataToInternalBuffer()
    {
        OptimizeBuffer();
        int CapturingCode, res;
        while (true)
        {
            CapturingCode = prxcap_has_data(100);
            if (CapturingCode != 0 && CapturingCode != ETIMEDOUT)
            {
                Log.WriteError(LogMask.LOG_CAPTURING, "ReadDataToInternalBuffer prxcap_has_data() returns an error: {0}", CapturingCode);
                LastError = CapturingCode;
                return false;
            }
            res = 0;
            if ((CapturingCode = prxcap_read_no_wait(out_data_buffer_, out_data_in_buffer_, out_buffer_size_ - out_data_in_buffer_, ref res)) == ETIMEDOUT || res == 0) 
                continue;
            else break;
        }
        if (CapturingCode != 0)
        {
            Log.WriteError(LogMask.LOG_CAPTURING, "ReadDataToInternalBuffer  prxcap_read_no_wait() returns an error: {0}", CapturingCode);
            LastError = CapturingCode;
            return false;
        }
        out_data_in_buffer_ += res;
        return true;
    }


    private void OptimizeBuffer()
    {
        if (out_data_offset_ == 0) return;
        if (out_data_in_buffer_ == 0) {
            out_data_offset_ = 0;
            return;
        }
        Array.Copy(out_data_buffer_, out_data_offset_, out_data_buffer_, 0, out_data_in_buffer_);
        out_data_offset_ = 0;
    }


    private void Reset()
    {
        out_data_in_buffer_ = 0;
        out_data_offset_ = 0;
        out_message_size_left_ = 0;
        out_read_header_ = true;
        last_error_ = 0;
        ResetCurrentHeader();
    }


    private void ResetCurrentHeader()
    {
        out_read_header_ = true;
        out_current_header_.size = 0;
        out_current_header_.opcode = prxcap_opcode_t.PRXCAP_OP_NONE;
    }
}
}
