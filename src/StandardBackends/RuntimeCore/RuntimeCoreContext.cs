/*
 * Target settings handed to each C emitter; the screen defaults to 640 by 480.
 */
namespace RuntimeCore;

public sealed record RuntimeCoreContext(
    string TargetPlatform,
    int ScreenWidth = 640,
    int ScreenHeight = 480,
    bool GraphicsEnabled = false,
    string SqliteAmalgamationPath = null,
    string LanguageId = null);
