// Stands in for the Windows Phone SDK (Microsoft.Phone and its settings store), and for the phone's agent host.
using System.IO.IsolatedStorage;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;

namespace System.IO.IsolatedStorage {
    /// <summary>The application's settings, kept in one file of its isolated store and read on first use.</summary>
    public sealed class IsolatedStorageSettings {
        const string FileName = "__ApplicationSettings";
        static readonly DataContractSerializer Serializer = new(typeof(Dictionary<string, object>));
        readonly Dictionary<string, object> _values = [];

        public static IsolatedStorageSettings ApplicationSettings { get; } = new();

        IsolatedStorageSettings() {
            using var store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists(FileName)) {
                using var file = store.OpenFile(FileName, FileMode.Open);
                _values = (Dictionary<string, object>)Serializer.ReadObject(file);
            }
        }

        public bool Contains(string key) => _values.ContainsKey(key);

        public object this[string key] {
            get => _values[key];
            set => _values[key] = value;
        }

        public void Add(string key, object value) => _values.Add(key, value);

        public void Save() {
            using var store = IsolatedStorageFile.GetUserStoreForApplication();
            using var file = store.CreateFile(FileName);
            Serializer.WriteObject(file, _values);
        }
    }
}

namespace Microsoft.Phone.Scheduler {
    public class ScheduledTask { }

    public abstract class ScheduledTaskAgent {
        readonly ManualResetEventSlim _completed = new();

        protected abstract void OnInvoke(ScheduledTask task);

        protected void NotifyComplete() => _completed.Set();

        internal bool Invoke(ScheduledTask task, TimeSpan timeout) {
            ThreadPool.QueueUserWorkItem(_ => OnInvoke(task));
            return _completed.Wait(timeout);
        }
    }

    /// <summary>The phone's agent host: runs OnInvoke on a pool thread and waits 25 seconds at most for NotifyComplete.</summary>
    public static class AgentHost {
        public static bool Run(ScheduledTaskAgent agent) => agent.Invoke(new ScheduledTask(), TimeSpan.FromSeconds(25));
    }

    /// <summary>What the phone gives every app before its code runs.</summary>
    static class Phone {
        [ModuleInitializer]
        internal static void Start() {
            // Silverlight hands OpenReadCompleted the whole reply in one buffered stream.
            WebRequest.RegisterPrefix("http://", new BufferedHttp());
            using var store = IsolatedStorageFile.GetUserStoreForApplication();
            store.CreateDirectory("Shared/ShellContent");
        }

        class BufferedHttp : IWebRequestCreate {
            public WebRequest Create(Uri uri) {
                var request = (HttpWebRequest)WebRequest.CreateDefault(uri);
                request.AllowReadStreamBuffering = true;
                return request;
            }
        }
    }
}

namespace Microsoft.Phone.Shell {
    public class StandardTileData {
        public Uri BackgroundImage { get; set; }
        public int? Count { get; set; }
        public string Title { get; set; }
        public string BackContent { get; set; }
        public string BackTitle { get; set; }
        public Uri BackBackgroundImage { get; set; }
    }

    /// <summary>The application's tiles on the Start screen: only the primary one, "/".</summary>
    public class ShellTile {
        public static IEnumerable<ShellTile> ActiveTiles { get; } = [new ShellTile()];
        public Uri NavigationUri { get; } = new("/", UriKind.Relative);
        public StandardTileData Face { get; private set; }

        public void Update(StandardTileData data) {
            Face = data;
            Console.WriteLine($"Tile {NavigationUri}: front {data.BackgroundImage}, back \"{data.BackContent}\"");
        }
    }
}
