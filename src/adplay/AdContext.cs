/*
 * Holds the state for one ad request: the constructor builds the mediator from the namespace
 * string, callers set the config and view later, and Dispose drops them all.
 */
namespace DraleRel.adplay
{
    class AdContext
    {
        public BidirectionAPIMediator APIMediator { get; private set; }
        public AdConfig AdConfig { get; set; }
        public Windows.UI.Xaml.UIElement PublisherView { get; set; }
        public string Namespace { get; }

        public AdContext(string ns)
        {
            this.Namespace = ns;
            this.APIMediator = new BidirectionAPIMediator(ns);
        }

        public void Dispose()
        {
            // Setting the mediator to null after disposing it lets a repeated Dispose call skip
            // it. Namespace stays set.
            if (APIMediator != null)
            {
                APIMediator.Dispose();
                APIMediator = null;
            }
            this.PublisherView = null;
            this.AdConfig = null;
        }

    }
}
