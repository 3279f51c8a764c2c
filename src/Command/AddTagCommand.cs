/*
 * Appends a new tag to the shared application state's tag list, saves that state, refreshes the
 * recent-tag tile, then returns the same tag object.
 */
using IxbeTor.Model;
using IxbeTor.VO;

namespace IxbeTor.Command
{
    static class AddTagCommand
    {
        public static VO.TagVO Execute(VO.TagVO newTag)
        {
            AppState.Instance.Tags.Add(newTag);

            //save changes
            AppState.Instance.Save(false);

            //tile update
            UpdateRecentTagTileCommand.Execute();

            return newTag;
        }
    }
}
