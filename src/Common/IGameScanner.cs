using System.Collections.Generic;

namespace ElneTo.Common
{
    /// <summary>Finds the games one launcher has installed.</summary>
    public interface IGameScanner
    {
        string LauncherName { get; }

        List<DetectedGame> ScanGames();
    }
}
