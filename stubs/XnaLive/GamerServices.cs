// Stand-in replacement for the Xbox LIVE gamer services (Microsoft.Xna.Framework.GamerServices), which
// MonoGame lacks. It is not the real service: one gamer is always signed in on PlayerIndex.One, the Guide
// shows nothing, and gamer profiles have a blank picture.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// A gamer: a signed-in profile or a member of a network session.
    /// </summary>
    public abstract class Gamer
    {
        static SignedInGamerCollection signedInGamers;

        /// <summary>
        /// The gamers signed in on this machine: always one, on PlayerIndex.One.
        /// </summary>
        public static SignedInGamerCollection SignedInGamers =>
            signedInGamers ??= new SignedInGamerCollection(new List<SignedInGamer> { new SignedInGamer() });

        public string Gamertag { get; internal set; }

        /// <summary>Free for the game's own use.</summary>
        public object Tag { get; set; }

        /// <summary>
        /// Starts reading the gamer's profile. The callback runs a moment later on a pool thread, after the
        /// caller has returned from this call (as with the real service, which takes time).
        /// </summary>
        public IAsyncResult BeginGetProfile(AsyncCallback callback, object asyncState)
        {
            return AsyncOperation.Begin(() =>
            {
                Thread.Sleep(100);
                return new GamerProfile();
            }, callback, asyncState);
        }

        public GamerProfile EndGetProfile(IAsyncResult result) => AsyncOperation.End<GamerProfile>(result);

        public override string ToString() => Gamertag;
    }

    /// <summary>
    /// A read-only list of gamers.
    /// </summary>
    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        internal GamerCollection(IList<T> list) : base(list)
        {
        }
    }

    /// <summary>
    /// The profile signed in on this machine, to LIVE, with online privileges. Its gamertag is DOMINO_GAMERTAG,
    /// or else "Player" plus a number from the process id, so that two processes of one machine differ.
    /// </summary>
    public sealed class SignedInGamer : Gamer
    {
        internal SignedInGamer()
        {
            string gamertag = Environment.GetEnvironmentVariable("DOMINO_GAMERTAG");
            Gamertag = string.IsNullOrEmpty(gamertag) ? "Player" + (Environment.ProcessId % 10000) : gamertag;
        }

        public PlayerIndex PlayerIndex => PlayerIndex.One;
        public bool IsSignedInToLive => true;
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();
    }

    /// <summary>
    /// What a signed-in profile may do.
    /// </summary>
    public sealed class GamerPrivileges
    {
        internal GamerPrivileges()
        {
        }

        public bool AllowOnlineSessions => true;
    }

    /// <summary>
    /// The signed-in gamers, by list index or by controller.
    /// </summary>
    public sealed class SignedInGamerCollection : GamerCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> list) : base(list)
        {
        }

        /// <summary>
        /// The gamer signed in on this controller, or null.
        /// </summary>
        public SignedInGamer this[PlayerIndex index]
        {
            get
            {
                foreach (SignedInGamer gamer in this)
                {
                    if (gamer.PlayerIndex == index)
                    {
                        return gamer;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>
    /// A gamer's profile: a blank picture.
    /// </summary>
    public sealed class GamerProfile
    {
        internal GamerProfile()
        {
        }

        /// <summary>
        /// A plain light grey 64x64 picture, as a 24-bit BMP file (which Texture2D.FromStream reads).
        /// </summary>
        public Stream GetGamerPicture()
        {
            const int Size = 64;
            int pixelBytes = Size * Size * 3;
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(new byte[] { (byte)'B', (byte)'M' });
            // file size, reserved, pixel offset; header size, width, height, planes, bits per pixel,
            // compression, pixel bytes, resolution x and y, colours used and important
            foreach (int value in new[] { 54 + pixelBytes, 0, 54, 40, Size, Size, 1 | (24 << 16), 0, pixelBytes, 2835, 2835, 0, 0 })
            {
                writer.Write(value);
            }
            for (int i = 0; i < pixelBytes; i++)
            {
                writer.Write((byte)200);
            }
            stream.Position = 0;
            return stream;
        }
    }

    /// <summary>
    /// Nothing to do: the sign-in stand-in needs no dispatching.
    /// </summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game)
        {
        }
    }

    /// <summary>
    /// The Guide: never visible; a sign-in request does nothing.
    /// </summary>
    public static class Guide
    {
        /// <summary>
        /// The purchase check: true (unpaid). Only a test may set it otherwise.
        /// </summary>
        public static bool IsTrialMode { get; internal set; } = true;

        public static bool IsVisible => false;

        /// <summary>Does nothing: the gamer is already signed in.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
        }
    }

    /// <summary>
    /// Arguments of NetworkSession.InviteAccepted (nothing here raises it).
    /// </summary>
    public class InviteAcceptedEventArgs : EventArgs
    {
        internal InviteAcceptedEventArgs(SignedInGamer gamer, bool isCurrentSession)
        {
            Gamer = gamer;
            IsCurrentSession = isCurrentSession;
        }

        public SignedInGamer Gamer { get; private set; }
        public bool IsCurrentSession { get; private set; }
    }

    /// <summary>
    /// A gamer lacks the privilege for an operation (for example Player Match in trial mode).
    /// </summary>
    public class GamerPrivilegeException : Exception
    {
        public GamerPrivilegeException()
        {
        }

        public GamerPrivilegeException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Begin/End pairs as tasks: a Task is an IAsyncResult whose AsyncState is the caller's state.
    /// </summary>
    internal static class AsyncOperation
    {
        /// <summary>
        /// Runs work on a pool thread and then calls callback (if any).
        /// </summary>
        public static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object asyncState)
        {
            Task<T> task = Task.Factory.StartNew(state => work(), asyncState, CancellationToken.None,
                TaskCreationOptions.None, TaskScheduler.Default);
            if (callback != null)
            {
                task.ContinueWith(done => callback(done));
            }
            return task;
        }

        /// <summary>
        /// Waits for the work and returns its result, or throws its exception.
        /// </summary>
        public static T End<T>(IAsyncResult result) => ((Task<T>)result).GetAwaiter().GetResult();
    }
}
