/// <summary>
/// Nine named symbols, numbered zero through eight in declaration order.
/// </summary>
internal enum HostSymbol {
    Home, Network, Folder, Log, Help, Key, Devices, Account, Tune
}
