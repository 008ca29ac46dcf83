namespace com.intermec.SmartSystem
{
    public enum RowStatus
    {
        /// <summary>
        /// Found the Intermec trap object with the IPaddress and enabled
        /// </summary>
        Found,
        /// <summary>
        /// Found the Intermec trap object with the IPaddress, but disabled
        /// </summary>
        FoundDisabled,
        /// <summary>
        /// Found an open trap object
        /// </summary>
        Empty,
        /// <summary>
        /// Found a non Intermec trap object (could be enabled or not)
        /// </summary>
        NonEnabled,
        /// <summary>
        /// Nothing found
        /// </summary>
        None
    }

}
