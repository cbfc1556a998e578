namespace ZvitInterface
{
    /// <summary>
    /// Which organisations an operation covers.
    /// </summary>
    public enum WhatOrg
    {
        Children = 0,
        Dependents = 1,
        Me = 2
    }
}
