using UnityEngine;
using Xunit;

namespace ScissorLift.Tests
{
    public class StartTests
    {
        [Fact]
        public void DeckRisesWithTheRiderOnceFuelled()
        {
            World.Load();
            Lift lift = World.Place(new Vector3(0f, 0f, 3f));
            World.Fuel(lift, 2, 1);
            Assert.Equal("Added Coal", World.LastMessage());
            World.StandOn(lift);
            World.Press(lift, LiftLook.DeckName);
            Engine.Run(5f);
            Assert.Equal(4f, World.Deck(lift), 2);
            Assert.Equal(4f, World.Player.transform.position.y, 1);
            Assert.Empty(Engine.Errors);
        }
    }
}
