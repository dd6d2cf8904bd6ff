/*
 * Mutable data record of one event: its kind, camera, text, and game and real times.
 */
using Newtonsoft.Json.Linq;

namespace NetEye;

sealed class NetEyeEvent
{
    public NetEyeEventKind Kind;
    public string CamName = "";
    public string CamKey = "";
    public string Text = "";
    public int GameDay;
    public string GameTime = "";
    public float RealTime;
}
