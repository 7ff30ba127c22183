/*
 * Holds a bitrate percentage, a frame rate and a reason as plain fields.
 */
namespace PrilaVia {
 internal sealed class MilelixQualityTrial{internal int BitratePercent,Fps;internal string Reason;}
}
