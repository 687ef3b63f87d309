/*
 * Holds one hub's state as public, freely mutable fields; only two computed properties hold any
 * logic. PeerRow is a separate flat record of peer-related values.
 */
using UnityEngine;

namespace EnergyHub
{
    public partial class HubInfo
    {
        public int entityId;
        public int planetId;

        public int mode;
        public int peerEntityId;
        /// <summary>
        /// The defaults differ: peerPlanetId starts at -1, while peerEntityId starts at the int
        /// default of 0.
        /// </summary>
        public int peerPlanetId = -1;

        public Vector3 pos;
        public bool hasPos;

        public long lastTickEnergy;
        public float ratePerSecond;
        public double costAccSame;
        public double costAccCross;

        /// <summary>
        /// Capacity is not stored; each read calls C.PoolOf with the current level. Changing level
        /// changes Capacity at once, and a new hub reports C.PoolOf(1).
        /// </summary>
        public long Capacity { get { return C.PoolOf(level); } }
        /// <summary>
        /// HasSlotDelta is true when any of the six d-fields is nonzero, negatives included. For
        /// example, dLens = -2 with the other five at 0 gives true. The slot* fields do not affect
        /// it.
        /// </summary>
        public bool HasSlotDelta
        {
            get { return dMatrix != 0 || dWarper != 0 || dLens != 0 ||
                         dBoost != 0 || dAcc != 0 || dMat != 0; }
        }

        /// <summary>
        /// level starts at 1, not 0, and it is the only input to Capacity.
        /// </summary>
        public int level = 1;

        public long totalSent;
        public long totalReceived;

        public bool remote;
        public long cachedPool;
        public long planetNeed;
        public bool peerStale;
        public bool restored;
        public float fxLevel, netFxLevel;
        public float fxTarget = 1f;
        /// <summary>
        /// fxReason starts as an empty string rather than null.
        /// </summary>
        public string fxReason = "";
        public float netExcState;
        public long netExcPerTick;

        public int chargeQuota;
        public int chargedThisSec;
        public int chargedLastSec;
        public float diagTimer;
        public int receiverCount, senderCount;
        public float chargeQuotaStamp = -999f;

        public int slotMatrix, slotWarper, slotLens, slotBoost, slotAcc, slotMat;
        public bool slotSynced;
        public bool needReconcile;

        public int dMatrix, dWarper, dLens, dBoost, dAcc, dMat;

        public bool peerValid;
        public bool peerUnloaded;
        public bool linked;

        public bool loggedStarve;
        public bool loggedLink;
        public bool itemStarved;
        public string starveNeed;
        public bool fxLoggedOnce;
        public float localOpStamp;
        public bool fxLoggedOn;

        public float gridHold;
        public int storageDir;
        public float storageHold;
        public long lastFlow;

        public long demand;
        public bool demandFresh;
        public float demandStamp;
        public long granted;
        public float grantedPct;
        public float beltWarnTimer;

        public int peerStockMatrix, peerStockWarper, peerStockLens;
        public float peerStockStamp;
        public float stockTimer;
    }

    public class PeerRow
    {
        public int planetId, entityId;
        public string planetName;
        public bool samePlanet, online, connected, selectable;
        public long peerTotal;
        public int peerLinks;
        public bool crossStar;
        public long demand, granted;
        public bool demandValid;
        /// <summary>
        /// peerPool defaults to -1, unlike the other numeric fields in PeerRow, which default to 0.
        /// </summary>
        public long peerPool = -1;
    }
}
