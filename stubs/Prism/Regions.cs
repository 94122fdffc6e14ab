// Stand-in for Prism's Prism.Regions: named regions whose navigation moves their journal to the requested page
// and raises their navigation service's Navigated event.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        RegionCollection Regions { get; }

        void RequestNavigate(string regionName, string source);
    }

    public sealed class RegionManager : IRegionManager
    {
        public RegionCollection Regions { get; } = new RegionCollection();

        public void RequestNavigate(string regionName, string source)
        {
            // Unlike Prism, which finds or creates the view named by the source and asks
            // navigation-aware views before moving, this stub shows no view: it only records the
            // URI as the journal's current entry and raises Navigated.
            this.Regions[regionName].NavigationService.Navigate(new Uri(source, UriKind.RelativeOrAbsolute));
        }
    }

    public sealed class RegionCollection : IEnumerable<Region>
    {
        private readonly List<Region> regions = new List<Region>();

        public Region this[string regionName] => this.regions.First(region => region.Name == regionName);

        public void Add(Region region)
        {
            this.regions.Add(region);
        }

        public bool ContainsRegionWithName(string regionName)
        {
            return this.regions.Any(region => region.Name == regionName);
        }

        public IEnumerator<Region> GetEnumerator()
        {
            return this.regions.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public sealed class Region
    {
        public Region(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public RegionNavigationService NavigationService { get; } = new RegionNavigationService();
    }

    public sealed class RegionNavigationService
    {
        public event EventHandler<RegionNavigationEventArgs> Navigated;

        public RegionNavigationJournal Journal { get; } = new RegionNavigationJournal();

        internal void Navigate(Uri source)
        {
            this.Journal.CurrentEntry = new RegionNavigationJournalEntry(source);
            this.Navigated?.Invoke(this, new RegionNavigationEventArgs(new NavigationContext(this)));
        }
    }

    public sealed class RegionNavigationJournal
    {
        public RegionNavigationJournalEntry CurrentEntry { get; internal set; }
    }

    public sealed class RegionNavigationJournalEntry
    {
        internal RegionNavigationJournalEntry(Uri uri)
        {
            this.Uri = uri;
        }

        public Uri Uri { get; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(RegionNavigationService navigationService)
        {
            this.NavigationService = navigationService;
        }

        public RegionNavigationService NavigationService { get; }
    }

    public sealed class RegionNavigationEventArgs : EventArgs
    {
        internal RegionNavigationEventArgs(NavigationContext navigationContext)
        {
            this.NavigationContext = navigationContext;
        }

        public NavigationContext NavigationContext { get; }
    }
}
