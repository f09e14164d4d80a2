/*
 * An immutable pair of paths for a plugin run: the artifact folder and the downloaded active
 * document.
 */
namespace Telsavia.PluginAPI
{
    public class ExecuteContext
    {
        public ExecuteContext(string artifactPath, string downloadedActiveDocument)
        {
            ArtifactFolder = artifactPath;
            ActiveDocument = downloadedActiveDocument;
        }

        public string ArtifactFolder { get; private set; }
        public string ActiveDocument { get; private set; }
    }
}
