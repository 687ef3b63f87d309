namespace EnergyHub
{
    /// <summary>
    /// What a hub does with its pool; stored in HubInfo.mode as an int. Saves of older versions
    /// held 3 for the battery-only mode, which Import maps to Battery.
    /// </summary>
    public enum HubMode
    {
        Idle = 0,
        Send = 1,
        Receive = 2,
        Store = 3,
        Battery = 4,
        Max = 5,
    }
}
