namespace EnergyHub
{
    /// <summary>
    /// One summary row for a remote hub, used when choosing a peer.
    /// </summary>
    public class PeerRow
    {
        public int planetId;
        public int entityId;
        public string planetName;
        public bool samePlanet;
        public bool online;
        public bool connected;
        public bool selectable;
        public long peerTotal;
        /// <summary>
        /// Starts at -1, distinct from an empty pool of 0.
        /// </summary>
        public long peerPool = -1;
        public int peerLinks;
        public bool crossStar;
        public long demand;
        public long granted;
        public bool demandValid;
    }
}
