using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs;

// The one bit of glue shared by every scriptable effect, plus the script text transform.
public static class AvsScript
{
    public static EelContext NewContext(AvsShared shared)
    {
        EelContext context = new(shared.Globals);
        context.Functions["getosc"] = (double band, double width, double channel) => shared.Audio.Get(true, band, width, channel);
        context.Functions["getspec"] = (double band, double width, double channel) => shared.Audio.Get(false, band, width, channel);
        // Arguments of -1 or -2 (within 0.001) give 0; anything else gives seconds elapsed since
        // that start.
        context.Functions["gettime"] = (double start) => start is > -1.001 and < -0.999 or > -2.001 and < -1.999
            ? 0d
            : shared.Time - start;
        // Keyboard, mouse queries and setmousepos are accepted but always return 0.
        context.Functions["getkbmouse"] = (double _) => 0d;
        context.Functions["setmousepos"] = (double _, double _) => 0d;
        return context;
    }

    // Control characters other than tabs and line breaks become spaces.
    public static string Clean(string code)
    {
        // Returns the input unchanged when nothing needs replacing, avoiding a copy.
        if (code.All(c => c >= ' ' || c is '\t' or '\n' or '\r'))
            return code;
        return new(code.Select(c => c >= ' ' || c is '\t' or '\n' or '\r' ? c : ' ').ToArray());
    }
}
