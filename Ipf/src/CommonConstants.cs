namespace Ipf
{
    /// <summary>
    /// Constants shared by the clients of the extensible framework.
    /// </summary>
    public static class CommonConstants
    {
    }
}
