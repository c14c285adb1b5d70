namespace IxraRio.Core
{
    /// <summary>
    /// One storage that StorageIndex can count and take from (a container in the world).
    /// </summary>
    public interface IStorageSource
    {
        /// <summary>The object still exists and is valid.</summary>
        bool IsAlive { get; }
        /// <summary>Passes the filters: player-built, vehicles, in use, access and wards.</summary>
        bool IsUsable { get; }
        /// <summary>Owned here, so Take works now; otherwise TakeLater serves it.</summary>
        bool IsReady { get; }
        Vec3 Position { get; }
        string PrefabName { get; }
        /// <summary>Changes whenever the stored stacks change.</summary>
        uint Revision { get; }
        /// <summary>Quality -1 means any quality.</summary>
        int Count(string itemName, int quality);
        int Take(string itemName, int amount, int quality);
        /// <summary>Reserves until the owner hands the storage over; returns the amount as if taken.</summary>
        int TakeLater(string itemName, int amount, int quality);
        /// <summary>Asks the owner for ownership.</summary>
        void Prepare();
    }
}
