// A stand-in for XNA Framework 3.1's Microsoft.Xna.Framework.GamerServices: a sign-in that signs
// one local gamer in at once, with no guide to show.
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class Gamer
    {
        public static List<Gamer> SignedInGamers { get; } = new List<Gamer>();
    }

    public static class Guide
    {
        public static bool IsVisible => false;

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            if (Gamer.SignedInGamers.Count == 0)
                Gamer.SignedInGamers.Add(new Gamer());
        }
    }
}
