using IxbeTor.Model;
using IxbeTor.VO;

namespace IxbeTor.Command
{
    public static class DeleteTagCommand
    {
        public static void Execute(TagVO tag)
        {
            // The mirror of AddTagCommand: removes, saves, then updates the tile.
            AppState.Instance.Tags.Remove(tag);

            AppState.Instance.Save(false);

            UpdateRecentTagTileCommand.Execute();
        }
    }
}
