/*
 * The ready-check sound the lobby plays: Dota's own match-ready sound, read through
 * ReadyCheckSound from the Dota installation of the Steam client the registry names. It is read
 * once and kept for the rest of the run; null when Dota or the sound is absent.
 */
namespace SelreRa
{
    internal static class ReadySoundResource
    {
        private static readonly object gate = new object();
        private static byte[] wave;
        private static bool read;

        internal static byte[] FixedReadyCheckSound()
        {
            lock (gate)
            {
                if (!read)
                {
                    wave = ReadyCheckSound.ReadWave(Installation.Detect("").DotaDirectory);
                    read = true;
                }
                return wave;
            }
        }
    }
}
