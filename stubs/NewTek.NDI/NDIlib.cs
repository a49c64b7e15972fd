// Stand-in for the NDI SDK's .NET wrapper (NewTek.NDIlib, not served by any registry): the members
// RalvaNo.Media's sender, receiver and finder call, declared as P/Invoke to the NDI runtime with the
// C layouts of Processing.NDI.structs.h / Find.h / Recv.h / Send.h. Without the runtime
// each call throws DllNotFoundException; RalvaNo.Media.Ndi.NdiRuntime checks for it first.
using System.Runtime.InteropServices;

namespace NewTek;

public static partial class NDIlib
{
    private const string Library = "Processing.NDI.Lib.x64.dll";

    // NDI_LIB_FOURCC(a, b, c, d): the first character in the low byte.
    private const int U = 'U', Y = 'Y', V = 'V', A = 'A', B = 'B', G = 'G', R = 'R', X = 'X';

    /// <summary>
    /// The NDI SDK's frame_type_e also has frame_type_status_change (100), which this stub leaves
    /// out. recv_capture_v2 can still return it, and it then arrives as the bare value 100.
    /// </summary>
    public enum frame_type_e
    {
        frame_type_none = 0,
        frame_type_video = 1,
        frame_type_audio = 2,
        frame_type_metadata = 3,
        frame_type_error = 4,
    }

    public enum FourCC_type_e
    {
        FourCC_type_UYVY = U | Y << 8 | V << 16 | Y << 24,
        FourCC_type_BGRA = B | G << 8 | R << 16 | A << 24,
        FourCC_type_BGRX = B | G << 8 | R << 16 | X << 24,
    }

    /// <summary>
    /// Only progressive is named here. The SDK's enum also has interleaved (0) and the two field
    /// values (2 and 3).
    /// </summary>
    public enum frame_format_type_e
    {
        frame_format_type_progressive = 1,
    }

    /// <summary>
    /// The SDK names further receive formats (UYVY_BGRA, RGBX_RGBA, UYVY_RGBA, fastest, best). This
    /// stub names only the default, 0.
    /// </summary>
    public enum recv_color_format_e
    {
        recv_color_format_BGRX_BGRA = 0,
    }

    /// <summary>
    /// The SDK also has metadata_only (-10) and audio_only (10), which this stub does not name.
    /// </summary>
    public enum recv_bandwidth_e
    {
        recv_bandwidth_lowest = 0,
        recv_bandwidth_highest = 100,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct source_t
    {
        public IntPtr p_ndi_name;
        public IntPtr p_url_address;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct video_frame_v2_t
    {
        public int xres;
        public int yres;
        public FourCC_type_e FourCC;
        public int frame_rate_N;
        public int frame_rate_D;
        public float picture_aspect_ratio;
        public frame_format_type_e frame_format_type;
        public long timecode;
        public IntPtr p_data;
        public int line_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }

    /// <summary>Planar 32-bit float audio: channel after channel, channel_stride_in_bytes apart.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct audio_frame_v2_t
    {
        public int sample_rate;
        public int no_channels;
        public int no_samples;
        public long timecode;
        public IntPtr p_data;
        public int channel_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct metadata_frame_t
    {
        public int length;
        public long timecode;
        public IntPtr p_data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct send_create_t
    {
        public IntPtr p_ndi_name;
        public IntPtr p_groups;
        [MarshalAs(UnmanagedType.U1)] public bool clock_video;
        [MarshalAs(UnmanagedType.U1)] public bool clock_audio;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct find_create_t
    {
        [MarshalAs(UnmanagedType.U1)] public bool show_local_sources;
        public IntPtr p_groups;
        public IntPtr p_extra_ips;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct recv_create_v3_t
    {
        public source_t source_to_connect_to;
        public recv_color_format_e color_format;
        public recv_bandwidth_e bandwidth;
        [MarshalAs(UnmanagedType.U1)] public bool allow_video_fields;
        public IntPtr p_ndi_recv_name;
    }

    [DllImport(Library, EntryPoint = "NDIlib_initialize", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool initialize();

    // Sending.
    [DllImport(Library, EntryPoint = "NDIlib_send_create", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr send_create(ref send_create_t p_create_settings);

    [DllImport(Library, EntryPoint = "NDIlib_send_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern void send_destroy(IntPtr p_instance);

    [DllImport(Library, EntryPoint = "NDIlib_send_get_no_connections", CallingConvention = CallingConvention.Cdecl)]
    public static extern int send_get_no_connections(IntPtr p_instance, uint timeout_in_ms);

    [DllImport(Library, EntryPoint = "NDIlib_send_send_video_async_v2", CallingConvention = CallingConvention.Cdecl)]
    public static extern void send_send_video_async_v2(IntPtr p_instance, ref video_frame_v2_t p_video_data);

    [DllImport(Library, EntryPoint = "NDIlib_send_set_failover", CallingConvention = CallingConvention.Cdecl)]
    public static extern void send_set_failover(IntPtr p_instance, ref source_t p_failover_source);

    // Finding.
    [DllImport(Library, EntryPoint = "NDIlib_find_create_v2", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr find_create_v2(ref find_create_t p_create_settings);

    [DllImport(Library, EntryPoint = "NDIlib_find_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern void find_destroy(IntPtr p_instance);

    [DllImport(Library, EntryPoint = "NDIlib_find_wait_for_sources", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool find_wait_for_sources(IntPtr p_instance, uint timeout_in_ms);

    /// <summary>Array of <see cref="source_t"/>, owned by the finder and valid until the next call.</summary>
    [DllImport(Library, EntryPoint = "NDIlib_find_get_current_sources", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr find_get_current_sources(IntPtr p_instance, ref uint p_no_sources);

    // Receiving.
    [DllImport(Library, EntryPoint = "NDIlib_recv_create_v3", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr recv_create_v3(ref recv_create_v3_t p_create_settings);

    [DllImport(Library, EntryPoint = "NDIlib_recv_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern void recv_destroy(IntPtr p_instance);

    [DllImport(Library, EntryPoint = "NDIlib_recv_capture_v2", CallingConvention = CallingConvention.Cdecl)]
    public static extern frame_type_e recv_capture_v2(IntPtr p_instance, ref video_frame_v2_t p_video_data,
        ref audio_frame_v2_t p_audio_data, ref metadata_frame_t p_metadata, uint timeout_in_ms);

    [DllImport(Library, EntryPoint = "NDIlib_recv_free_video_v2", CallingConvention = CallingConvention.Cdecl)]
    public static extern void recv_free_video_v2(IntPtr p_instance, ref video_frame_v2_t p_video_data);

    [DllImport(Library, EntryPoint = "NDIlib_recv_free_audio_v2", CallingConvention = CallingConvention.Cdecl)]
    public static extern void recv_free_audio_v2(IntPtr p_instance, ref audio_frame_v2_t p_audio_data);

    [DllImport(Library, EntryPoint = "NDIlib_recv_free_metadata", CallingConvention = CallingConvention.Cdecl)]
    public static extern void recv_free_metadata(IntPtr p_instance, ref metadata_frame_t p_metadata);
}
