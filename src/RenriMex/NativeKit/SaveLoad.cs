namespace RenriMex.NativeKit
{
    /// <summary>
    /// What a mod's load callback is handed: whether the save held data for the mod, that data,
    /// and the version it was written with.
    /// </summary>
    public sealed class SaveLoad
    {
        public bool Existed { get; }
        public string Data { get; }
        public int Version { get; }

        public SaveLoad(bool existed, string data, int version)
        {
            Existed = existed;
            Data = data;
            Version = version;
        }
    }

    /// <summary>
    /// Flags shared by every route in the process. The loader sets DevSession when it starts a
    /// dev session; the native route sets it from the game's dev console.
    /// </summary>
    public static class Shared
    {
        public static bool DevSession { get; set; }
    }
}
