using LiveKit.Proto;
using LiveKit.Rtc;
namespace MelviLia;
/// <summary>
/// A headless previewer asks for the full-quality layer of each remote video publication.
/// </summary>
static class HeadlessVideo
{
 public static void DemandProgramLayer(RemoteTrackPublication? publication)=>publication?.SetVideoQuality(VideoQuality.High);
 public static void DemandAll(Room room){foreach(var participant in room.RemoteParticipants.Values)foreach(var publication in participant.TrackPublications.Values)if(publication.Kind==TrackKind.KindVideo)DemandProgramLayer(publication);}
}
