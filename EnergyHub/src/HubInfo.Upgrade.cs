/*
 * Adds upgrade and boost state fields to HubInfo, with upgrade costs looked up from the current
 * level on every read.
 */
using UnityEngine;

namespace EnergyHub
{
    public partial class HubInfo
    {
        public double costAcc;
        public bool boostActive;
        public float boostAcc;
        public long upAcc;
        public long upMat;
        public float absorbTimer;
        public int UpgradeNeed { get { return C.UpgradeCostOf(level); } }
        public int UpgradeMatNeed { get { return C.UpgradeMatCostOf(level); } }
    }
}
