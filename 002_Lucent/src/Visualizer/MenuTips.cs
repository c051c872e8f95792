/*
 * Holds the tooltip texts for the visualizer and window-layout menu entries as string constants,
 * one per entry, in menu order. A const string is copied into each place that uses it when that
 * code is compiled, so another assembly sees a changed text only after it is rebuilt. Several
 * texts describe settings whose choices are enums in this namespace and in Settings, so their
 * wording has to follow those choices.
 */
namespace Lucent.Visualizer;

public static class MenuTips
{
    public const string Fullscreen = "Fill the screen with the visuals.";
    /// <summary>
    /// LastShown and UpInList share their names with the two values of PreviousVisualMode, one tip
    /// for each choice.
    /// </summary>
    public const string LastShown = "Go back to the visual shown before this one, even one Auto picked.";
    public const string UpInList = "Go to the visual above this one in the picker.";
    public const string LucentOriginals = "Visuals made for Lucent. Off leaves them out of the picker and Auto.";
    /// <summary>
    /// Each preset family has a Show tip for listing its presets and a Modern tip for how they are
    /// drawn.
    /// </summary>
    public const string MilkDrop = "Classic visuals made by the MilkDrop community, played by Lucent.";
    public const string ShowMilkDrop = "List MilkDrop presets in the picker and play them in Auto.";
    public const string ModernMilkDrop = "Add Lucent's glow, richer color, and HDR highlights. Off shows presets as MilkDrop drew them.";
    public const string ImportMilkDrop = "Add .milk preset files you've downloaded.";
    public const string Avs = "Classic visuals made with AVS (Advanced Visualization Studio), played by Lucent.";
    public const string ShowAvs = "List AVS presets in the picker and play them in Auto.";
    public const string ModernAvs = "Draw AVS presets sharper and smoother, with Lucent's glow. Off shows them as they were first drawn.";
    public const string ImportAvs = "Add .avs preset files you've downloaded.";
    public const string ImportFolder = "Add every preset in a folder, such as a whole pack.";
    public const string PresetFolder = "Open the folder Lucent keeps these presets in.";
    public const string Auto = "Change to a new visual on the beat, every so often.";
    /// <summary>
    /// The text promises that picking a time also turns Auto on, so the wording has to change if
    /// that behaviour does.
    /// </summary>
    public const string ChangeEvery = "How long Auto stays on each visual. Picking a time turns Auto on.";
    /// <summary>
    /// "Automatic" stands for RenderResolution.Auto. The text also promises fewer pixels while a
    /// visual falls behind.
    /// </summary>
    public const string Resolution = "How many pixels visuals are drawn at. Automatic matches the window and draws fewer while a visual can't keep up, so it stays smooth. Higher is sharper but more work for the graphics card.";
    /// <summary>
    /// Detail and Glow describe the DetailLevel and GlowLevel choices.
    /// </summary>
    public const string Detail = "Finer detail in the 3D and fractal visuals. Higher is more work for the graphics card.";
    public const string Glow = "How much light blooms around the bright parts of the visuals.";
    public const string BuildUpsAndDrops = "Visuals close in and change color through a song's build-up, then burst on the drop.";
    public const string MouseMovesParticles = "Move the mouse over a particle visual to push its dots aside, or hold the button to grab and throw them.";
    public const string Hdr = "Let highlights shine brighter than normal white on an HDR screen.";
    public const string FrameRate = "Show how many frames a second the visuals are drawn at.";
    /// <summary>
    /// Names the four PowerMode choices in display words, so "Power saver" stands for PowerSaver.
    /// The figures of 60 and 30 frames a second are plain text and must be kept in step with the
    /// behaviour they describe.
    /// </summary>
    public const string Power = "Auto picks for your computer: Smoothest on a desktop, Balanced on a laptop, Power saver on battery, in low power mode, or when it runs hot. Smoothest matches your screen's refresh rate, Balanced draws up to 60 frames a second, and Power saver up to 30 at fewer pixels.";
    public const string Advanced = "For shader writers: find, edit, and recompile the visual's shader file.";
    public const string ShowShaderFile = "Open the folder the visual's file is in, with the file selected.";
    /// <summary>
    /// The text promises that a built-in visual is copied to the Presets folder before it is
    /// edited, and that deleting the copy brings the built-in one back.
    /// </summary>
    public const string EditShader = "Open the visual's file in your text editor. A built-in visual is copied to your own Presets folder first, so updates never overwrite your changes; delete the copy to go back.";
    public const string RecompileShader = "Read the visual's file again and compile it, to see your changes.";
    public const string AvsNotEditable = "AVS presets are binary files made in Winamp's AVS editor, so they can't be edited as text.";
    /// <summary>
    /// The last six tips cover window layout rather than visuals.
    /// </summary>
    public const string FullScreenLucent = "Spread every open Lucent window across the screen, side by side.";
    public const string SingleWindow = "Show every open Lucent window as a panel inside one window, with one title bar.";
    public const string Tidy = "Line the windows up evenly. Choose it again for another arrangement.";
    public const string Layouts = "Save the way your windows are arranged, and switch back to it later.";
    public const string ResetLayout = "Put the windows back where Lucent first opens them.";
    public const string NormalPlayerSize = "Shrink the player back to its usual size. Dragging any edge of the player makes it bigger.";
}
