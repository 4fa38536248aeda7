/*
 * Runs chat tests on the two phones of one Issue10Pair, which xUnit shares across all tests in
 * this class. Before every test the constructor opens each phone's chat with the other, using Chat
 * from Issue10Jobs. Unique keeps message texts from matching those of earlier tests. The tests
 * cover deleting a long-pressed message while new ones arrive, and pushes tapped while no chat
 * screen is shown or while it is stopped.
 */
using Device;
using Tests.Server;
using Xunit;
using static Tests.Jobs.Issue10Jobs;

namespace Tests.Jobs
{
    /// <summary>Issues 16 to 19 on two phones: all received's long-press delete, a push that starts or restarts the chat screen.</summary>
    public class Issue16to19ChatJobs : IClassFixture<Issue10Pair>
    {
        readonly Issue10Pair p;
        Phone A => p.A;
        Phone B => p.B;

        public Issue16to19ChatJobs(Issue10Pair pair)
        {
            p = pair;
            Chat(A, "Bob", p.EmailB);
            Chat(B, "Anna", p.EmailA);
        }

        [Fact]
        public void AllReceived_YesDeletesThePressedMessage_WhenAnotherArrivesMeanwhile()
        {
            string pressed = Unique("Pressed"), newer = Unique("Newer"), late = Unique("Late");
            Send(B, pressed);
            Send(B, newer);
            WaitFor(A, newer);
            A.Run("menu action_all_received");
            var s = WaitFor(A, pressed);
            // Long-presses the message at the index where the pressed text appears in the list.
            Assert.Contains("dialog \"Delete\"", A.Run("longtap feedback_edit_text_feedback:" + Index(s, "#feedback_edit_text_feedback", pressed)));
            // A new message arrives while the delete dialog is still open.
            Send(B, late);
            WaitFor(A, late);
            s = A.Run("answer YES");
            // YES still deletes the pressed message, not another one.
            Assert.DoesNotContain(pressed, s);
            Assert.Contains(newer, s);
            A.Run("menu home");
        }

        [Fact]
        public void Push_TappedWhileNoChatScreen_OpensSendersChatAndClearsHistory()
        {
            var other = TestServer.NewEmail();
            // Phone B gets a third contact, so the chat opened by the push must be Anna's.
            Assert.Contains("(" + other + ")\"", AddContact(B, other));
            B.Run("back");
            B.Run("push sender=" + p.EmailA + " msg=Anna: first");
            Assert.Contains("(" + p.EmailA + ")\"", B.Run("notification 1"));
            // A second push counts one new message, so the first push's history was cleared.
            Assert.Contains("(1 new message)", B.Run("push sender=" + p.EmailA + " msg=Anna: second"));
        }

        [Fact]
        public void Push_TappedWhileTheChatScreenIsStopped_ClearsHistory()
        {
            A.Run("menu action_all_received");
            A.Run("push sender=" + p.EmailB + " msg=Bob: first");
            Assert.StartsWith("ChatActivity", A.Run("notification 1"));
            // The chat screen reopens, and the next push again counts one new message.
            Assert.Contains("(1 new message)", A.Run("push sender=" + p.EmailB + " msg=Bob: second"));
        }
    }
}
