namespace LibBlueJay.BLE
{
    /// <summary>
    /// Reports a change of BLE state.
    /// </summary>
    public delegate void StateChangeHandler(object sender, StateEventArgs args);
}
