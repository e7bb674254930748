//  Plain stand-in for IIS, which these machines lack: only what Program.cs calls. The sites are
//  the names, comma-separated, in the environment variable IIS_SITES (none when it is unset).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Started,
        Stopped
    }

    public class Site
    {
        private string _name;
        private ObjectState _state = ObjectState.Started;

        public Site(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }

        public ObjectState State
        {
            get { return _state; }
        }

        public void Start()
        {
            _state = ObjectState.Started;
        }

        public void Stop()
        {
            _state = ObjectState.Stopped;
        }
    }

    public class ServerManager
    {
        private List<Site> _sites;

        public ServerManager()
        {
            string names = Environment.GetEnvironmentVariable("IIS_SITES") ?? "";

            _sites = names.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).Select(n => new Site(n)).ToList();
        }

        public IEnumerable<Site> Sites
        {
            get { return _sites; }
        }
    }
}
