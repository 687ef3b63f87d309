using UnityEngine;

namespace EnergyHub
{
    /// <summary>
    /// Per-hub state for one energy hub entity, tracking its link to a peer hub on another planet
    /// plus transfer, rate, demand and upgrade figures.
    /// </summary>
    public class HubInfo
    {
        public int entityId;
        public int planetId;
        public int mode;
        public int peerEntityId;
        /// <summary>
        /// Starts at -1 so a hub with no peer chosen is distinguishable from any real planet id.
        /// </summary>
        public int peerPlanetId = -1;
        public Vector3 pos;
        public bool hasPos;
        public long totalSent;
        public long totalReceived;
        public long lastTickEnergy;
        public float ratePerSecond;
        public double costAcc;
        public float diagTimer;
        public int receiverCount;
        public int senderCount;
        public bool linked;
        public bool peerValid;
        public bool peerUnloaded;
        public bool peerStale;
        public bool restored;
        public bool loggedLink;
        public bool itemStarved;
        public float fxLevel;
        /// <summary>
        /// Starts at 1 while fxLevel starts at 0, so the effect level begins below its target.
        /// </summary>
        public float fxTarget = 1f;
        public string fxReason = "";
        public bool fxLoggedOn;
        public bool fxLoggedOnce;
        public float gridHold;
        public int storageDir;
        public float storageHold;
        public long lastFlow;
        public bool boostActive;
        public float boostAcc;
        /// <summary>
        /// Starts at 1, the level fed to the pool size and upgrade cost lookups below.
        /// </summary>
        public int level = 1;
        public long demand;
        public bool demandFresh;
        public float demandStamp;
        public long granted;
        public float grantedPct;
        public long upAcc;
        public long upMat;
        public float absorbTimer;

        /// <summary>
        /// Derived from level on every read, so it changes as soon as level changes.
        /// </summary>
        public long Capacity { get { return C.PoolOf(level); } }
        public int UpgradeNeed { get { return C.UpgradeCostOf(level); } }
        public int UpgradeNeed2 { get { return C.UpgradeCost2Of(level); } }
    }
}
