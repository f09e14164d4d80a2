namespace Telsavia.RevitPluginAPI
{
    /// <summary>
    /// How a plug-in needs the model of its task opened. By default a model is opened detached from its
    /// central model, with the worksets the task names (all when it names none), and left unchanged.
    /// </summary>
    public class OpeningOptions
    {
        public bool ChangesTheModel { get; set; }

        public bool Standalone { get; set; }

        public bool DetachModel { get; set; } = true;

        public bool DetachDiscardWorksets { get; set; }

        public bool ActivateView { get; set; }

        public bool Audit { get; set; }

        public string WorksetSubsetNames { get; set; } = "";

        public static OpeningOptions DefaultOpeningOptions()
        {
            return new OpeningOptions();
        }
    }
}
