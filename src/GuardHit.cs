namespace MuLauncher
{
    /// <summary>Lo que encuentra una comprobacion del guardian: la comprobacion y que se vio.</summary>
    internal class GuardHit
    {
        public string Check;
        public string What;
    }
}
