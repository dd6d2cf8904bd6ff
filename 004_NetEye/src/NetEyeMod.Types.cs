using System;
using UnityEngine;
using UnityEngine.UI;

namespace NetEye;

// Records the UI and the feature store keep, with the fields their users read and write.
public sealed partial class NetEyeMod
{
    // A feed tile on the dashboard or the live screen; refreshed from _cameras[Idx].
    private sealed class UiFeed
    {
        public int Idx;
        public bool Snapshot;
        public Image Border, RecDot, StatusDot;
        public RawImage Feed;
        public float BoxW, BoxH;
        public IntPtr CoverPtr;
        public GameObject Nv, Offline, RecTxt, TimeTxt, ZoomTxt, AlertChip, NvTag, AgeTxt;
    }

    // A row of the camera list.
    private sealed class UiCamRow
    {
        public int Idx;
        public GameObject Thumb, ThumbIcon, Chip, ChipTxt;
        public RawImage ThumbRaw;
        public Image ChipBg, Star;
    }

    // A quick toggle tile on the live screen (online, patrol, night).
    private sealed class UiQuick
    {
        public Image Bg, Icon;
        public GameObject State;
    }

    // A tile of the photo grid; its thumb loads lazily.
    private sealed class UiPhotoTile
    {
        public PhotoInfo P;
        public float W, H;
        public bool Loaded;
        public RawImage Raw;
        public GameObject Ph;
    }

    // A saved photo file.
    internal sealed class PhotoInfo
    {
        public string Path;
        public string Name;
        public DateTime Time;
    }

    // The per-camera features kept in features.txt.
    private sealed class FeatRec
    {
        public bool Online = true, Favorite, Motion, Police, Patrol;
        public int NightMode;
        public float Range, Speed;
        public float Center = float.NaN;
        public string Group = "";
    }

    // A decoded photo thumbnail and the frame it was last asked for.
    private sealed class ThumbEntry
    {
        public Texture2D Tex;
        public int LastFrame;
    }
}
