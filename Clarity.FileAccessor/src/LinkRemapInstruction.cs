namespace Clarity.FileAccessor
{
    public class LinkRemapInstruction
    {
        public string ProjectName { get; set; } //matcher, only remap if this matches the filename being opened (*.rvt in the list will match all rvt links for that file)
        public string LinkType { get; set; } //matcher, suggested all, rvt, dwg, family, etc.
        public string PathType { get; set; }  //matcher - filename, folder, absolutepath, urnpath
        public string SearchFor { get; set; }  //out of the paths, if searchfor exists then replace (regex)
        public string ReplaceWith { get; set; }  //if a match, unload the file and do something with it (Phase 1, removing the link, Phase 2, remap)
        public bool FullReplacement { get; set; }  //for a full replacement, otherwise if only one folder was found it takes the path and recreates the folders only
        public bool ForceUnload { get; set; } //if this is not set it will keep the link unloaded
        public bool ForceMakeRelative { get; set; } //if this is set the link will be made relative to the host

        public LinkRemapInstruction()
        {
            FullReplacement = false;
            ForceUnload = false;
            ForceMakeRelative = false;
        }

    }
}
