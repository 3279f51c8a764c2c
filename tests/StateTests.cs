/*
 * Checks that AppState survives a save and a reload, and how RecentTags is built. Each test starts
 * from TestState.Reset. The round trip sets values through the commands, clears memory with
 * TestState.ClearMemory and loads again with LoadDataCommand, so every assertion reads what was
 * stored.
 */
using System;
using System.Linq;
using System.Windows;
using IxbeTor.Command;
using IxbeTor.Model;
using IxbeTor.VO;
using Xunit;

namespace IxbeTor.Tests
{
    public class StateTests
    {
        public StateTests()
        {
            TestState.Reset();
        }

        [Fact]
        public void StateIsKeptAcrossASaveAndALoad()
        {
            AppState state = AppState.Instance;
            TagVO second = TestState.Tag(2, "Second", "Artist B");
            AddOnVO addOn = new AddOnVO();
            addOn.Caption = "Lyrics";
            addOn.Url = "http://lyrics.example/2";
            addOn.Type = AddOnVO.AddOnType.GarsarioUrlType;
            second.AddOns.Add(addOn);
            state.Tags.Add(TestState.Tag(1, "First", "Artist A"));
            state.Tags.Add(second);
            state.Credits.Add(500);
            state.CurrentTag = second;
            DateTime configTime = new DateTime(2026, 12, 1, 10, 30, 0);
            // Values are set through the commands here, and the checks after the reload show that
            // each one was stored.
            SetLastConfigDateTimeCommand.Execute(configTime);
            SetServiceIdCommand.Execute("service-1");
            SetDeviceIdCommand.Execute("device-1");
            SetTagSortCommand.Execute(AppState.TagSortType.Artist);
            AgreeToEulaCommand.Execute();
            SetCurrentAddOn.Execute(addOn);

            TestState.ClearMemory();
            LoadDataCommand.Execute();

            Assert.Equal("First,Second", string.Join(",", state.Tags.Select(tag => tag.Title)));
            Assert.Equal("http://lyrics.example/2", state.Tags[1].AddOns.Single().Url);
            Assert.Equal(AddOnVO.AddOnType.GarsarioUrlType, state.Tags[1].AddOns.Single().Type);
            Assert.True(state.HasCredit(500));
            // After loading, the current tag and add-on are the very objects in the reloaded list,
            // not separate copies with equal values.
            Assert.Same(state.Tags[1], state.CurrentTag);
            Assert.Same(state.Tags[1].AddOns[0], state.CurrentAddOn);
            Assert.Equal(configTime, state.LastConfigDateTime);
            Assert.Equal("service-1", state.ServiceId);
            Assert.Equal("device-1", state.DeviceId);
            Assert.Equal(AppState.TagSortType.Artist, state.TagSort);
            Assert.True(state.IsEulaAgreed);
            // Loading also keeps the same AppState registered in the application resources.
            Assert.Same(state, Application.Current.Resources["AppStateInstance"]);
        }

        [Fact]
        public void RecentTagsAreTheNewestNineThenTheWholeList()
        {
            // Ids 1 to 11 are added in order, so 11 is the newest.
            for (int id = 1; id <= 11; id++)
            {
                AppState.Instance.Tags.Add(TestState.Tag(id, "Title " + id, "Artist"));
            }

            var recentTags = AppState.Instance.RecentTags;

            // The nine newest come first, from newest to oldest, followed by one entry with Id -1
            // that stands for the whole list.
            Assert.Equal("11,10,9,8,7,6,5,4,3,-1", string.Join(",", recentTags.Select(tag => tag.Id.ToString())));
            // Each read of RecentTags builds a new collection.
            Assert.NotSame(recentTags, AppState.Instance.RecentTags);
        }
    }
}
