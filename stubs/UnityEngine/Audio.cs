// Stand-in for UnityEngine's audio assets: an AudioClip holds nothing to play (no audio output).
namespace UnityEngine
{
    public partial class AudioClip : Object { }
}
