using System.Reflection;
using Xunit;

namespace ArtemisAway.Tests {
    /**
     * Consoles of a hosted game, as the Technician plays them. A repair grid has 5 sources (rows) and 5 columns of
     * nodes; node (column, row) sends the line right, up or down a row; a fresh grid leads each source straight
     * right to the destination in its row.
     */
    public class ConsoleTests {
        [Fact]
        public void InstructionIsCompleteWhenTheGridLeadsItsSourceToItsDestination() {
            using (var phone = new Phone()) {
                phone.StartGame(Resource.Id.technicianButton, Resource.Id.evanButton);   // Core Breach
                ConsoleObject junction = FindConsole(ConsoleObject.SHIELD_JUNCTION);
                var connect1to3 = new Instruction(1, 3, true, true, junction);
                var connect4to2 = new Instruction(4, 2, true, true, junction);
                var detach1from1 = new Instruction(1, 1, false, true, junction);
                // On a fresh grid source 1 runs straight to destination 1, so neither connecting
                // it to 3 nor detaching it from 1 is done yet.
                Assert.True(connect1to3.IsNotComplete(junction));
                Assert.True(detach1from1.IsNotComplete(junction));

                junction.NodeClicked(0, 1);   // right -> down
                Assert.True(connect1to3.IsNotComplete(junction));
                // Source 1 now turns down at column 0 into row 2, and down again here into row 3:
                // it reaches destination 3 and has left destination 1.
                junction.NodeClicked(1, 2);
                Assert.False(connect1to3.IsNotComplete(junction));
                Assert.False(detach1from1.IsNotComplete(junction));

                Assert.True(connect4to2.IsNotComplete(junction));
                junction.NodeClicked(0, 4);   // on the bottom row, right -> up
                junction.NodeClicked(1, 3);   // right -> down -> up
                junction.NodeClicked(1, 3);
                // Source 4 rises at column 0 into row 3 and at column 1 into row 2. Source 1
                // enters row 3 only at column 2, past the node changed, so it still ends at 3.
                Assert.False(connect4to2.IsNotComplete(junction));
                Assert.False(connect1to3.IsNotComplete(junction));
            }
        }

        [Fact]
        public void RepairFollowsItsInstructionsToTheEndAndTheCoreBreachStateResets() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.technicianButton, Resource.Id.evanButton);   // Core Breach
                AwayTeamScore score = AwayTeamGame.GetScore(screen);
                ConsoleObject junction = FindConsole(ConsoleObject.SHIELD_JUNCTION);
                score.SetScenarioState(3);   // the Power Core's analysis found the Shield Junction failing
                junction.SetHitPoints(50);
                junction.SetRepairSteps(3);

                // instructions as the Scout's analyses send them: source, destination, connect, index
                junction.AddInstruction(new byte[] { 0, 1, 1, 0 });
                Assert.False(junction.IsRepaired());
                Assert.Equal(0, junction.GetCurrentInstructionIndex());
                junction.NodeClicked(0, 0);   // Conduit down into Polyphase's row
                Assert.False(junction.IsRepaired());
                // Three repair steps are set, so each instruction that is met moves the index on
                // by one, and the repair ends only with the third.
                Assert.Equal(1, junction.GetCurrentInstructionIndex());

                // Each instruction carries the index the repair has reached; it is added only
                // after the one before is met.
                junction.AddInstruction(new byte[] { 2, 2, 0, 1 });
                junction.NodeClicked(0, 2);   // Pau-Grid away from Compensator
                Assert.False(junction.IsRepaired());
                Assert.Equal(2, junction.GetCurrentInstructionIndex());

                junction.AddInstruction(new byte[] { 4, 3, 1, 2 });
                junction.NodeClicked(0, 4);   // Carpactor up into Regulator's row: the last step
                Assert.True(junction.IsRepaired());

                // Finishing the last step clears the instructions, turns the grid straight again
                // and restores full hit points, so a later repair starts afresh.
                Assert.Equal(0, junction.GetInstructionCount());
                Assert.Equal(NodeState.RIGHT, junction.GetNode(0, 0));
                Assert.Equal(100, junction.GetHitPoints());
                Assert.Equal(0, score.GetScenarioState());   // back to analyzing the core
                Assert.Equal(1, score.GetScenarioStep());
            }
        }

        [Fact]
        public void ConsoleRefusesARoleItIsNotForAndWarnsWhenItCannotBeUsedYet() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.technicianButton, Resource.Id.jobButton);   // Plague
                var technician = (AwayTeamView)screen.ContentView;
                int role = AwayTeamGame.TECHNICIAN;

                ConsoleObject centrifuge = FindConsole(ConsoleObject.CENTRIFUGE);   // the Doctor's
                Assert.Equal(AwayTeamObject.NONE, centrifuge.RightTextClick(role, technician));
                Assert.False(centrifuge.IsActive());

                // Unlike the Doctor's centrifuge, the locker answers another role with a warning
                // naming the role that may use it.
                ConsoleObject locker = FindConsole(ConsoleObject.RESUPPLY_LOCKER);
                Assert.Equal(AwayTeamObject.ACTIVATE_WARN, locker.RightTextClick(role, technician));
                Assert.Equal("Leader must resupply", locker.GetWarnMessage());

                ConsoleObject hydroponics = FindConsole(ConsoleObject.HYDROPONICS);
                Assert.Equal(AwayTeamObject.ACTIVATE_CONSOLE, hydroponics.RightTextClick(role, technician));
                // While the first activation runs, a second click only warns.
                Assert.Equal(AwayTeamObject.ACTIVATE_WARN, hydroponics.RightTextClick(role, technician));
                Assert.Equal("Please wait", hydroponics.GetWarnMessage());
            }
        }

        [Fact]
        public void AnActivationStampedWhileTheTickCountIsNegativeCompletes() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.technicianButton, Resource.Id.jobButton);   // Plague
                ConsoleObject hydroponics = FindConsole(ConsoleObject.HYDROPONICS);
                hydroponics.SetLocation(0, 0.1f);
                Phone.Touch(screen, GameScreenTests.CENTRE_X, GameScreenTests.CENTRE_Y);   // selects it
                Assert.Equal(AwayTeamObject.ACTIVATE_CONSOLE, hydroponics.RightTextClick(AwayTeamGame.TECHNICIAN, (AwayTeamView)screen.ContentView));

                // after some 25 days up, the device's tick count is negative: the search began 4 s before
                typeof(ConsoleObject).GetField("last_activated_time", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(hydroponics, -4000L - System.Environment.TickCount);
                // The activation stamped from the wrapped count must still run out and leave the
                // console inactive.
                Assert.True(phone.WaitFor(() => !hydroponics.IsActive()));
            }
        }

        /// <summary>
        /// Looks only from NON_COVER_INDEX on and returns the first console of the subtype; a
        /// missing one fails the test instead of giving null.
        /// </summary>
        private static ConsoleObject FindConsole(int subtype) {
            AwayTeamGame game = AwayTeamGame.GetGame();
            for (int i = AwayTeamGame.NON_COVER_INDEX; i < game.GetMapObjectCount(); i++) {
                if (game.GetMapObject(i) is ConsoleObject console && console.GetSubtype() == subtype) {
                    return console;
                }
            }
            throw new Xunit.Sdk.XunitException("no console " + subtype + " on the map");
        }
    }
}
