/*
 * The start's own wiring, where a job runs through it: one copy at a time, a heard mic test unlocks
 * keying, a learned footswitch is saved, the typed line answers the other-device question, and a
 * new user's slips get the command list or what to set.
 */
using System.Runtime.InteropServices;

namespace IaxTest.Tests;

public class ProgramTests
{
    [DllImport("libc", EntryPoint = "setenv")] private static extern int SetEnv(string name, string value, int overwrite);

    private static (Program start, Session session, AppSettings settings, StringWriter output) Start()
    {
        var settings = new AppSettings();
        var session = new Session();
        var output = new StringWriter();
        return (new Program(session, settings, null, output), session, settings, output);
    }

    [Theory]
    [InlineData(AppIdentity.MutexName)]
    [InlineData(AppIdentity.IaxDeskMutexName)]
    public async Task RefusesToStartWhileACopyRuns(string held)
    {
        using var other = new Mutex(true, held);
        Assert.Equal(1, await Program.Main([]));
    }

    [Fact]
    public async Task HeardMicTestUnlocksKeyingAndIsSaved()
    {
        var wav = Path.Combine(TestHome.Root, "voice.wav");
        using (var w = new WavWriter(wav))
            w.Write(Enumerable.Range(0, 8000 * 3).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 8000))).ToArray());
        SetEnv("WINMM_STUB_MIC", wav, 1);
        var (start, session, settings, output) = Start();
        using (session)
        {
            Assert.True(await start.RunAsync("mictest 2"));
            Assert.Contains("Mic test: speech", output.ToString());
            Assert.True(settings.MicTestDone);
            Assert.True(AppSettings.Load().MicTestDone);
        }
        SetEnv("WINMM_STUB_MIC", "", 1);
    }

    [Fact]
    public async Task LearnedFootswitchIsSavedAndUsed()
    {
        var joystick = Path.Combine(TestHome.Root, "joystick.txt");
        File.WriteAllText(joystick, "1");   // button 0 already held: not a press
        SetEnv("WINMM_STUB_JOYSTICK", joystick, 1);
        var (start, session, _, _) = Start();
        try
        {
            var learn = Task.Run(() => start.RunAsync("learn"));
            for (int n = 0; !learn.IsCompleted && n < 50; n++)   // press and release until it is seen
            {
                File.WriteAllText(joystick + ".new", n % 2 == 0 ? "9" : "1");   // whole at once: a half-written file reads as no buttons
                File.Move(joystick + ".new", joystick, true);
                await Task.Delay(100);
            }
            await learn;
            Assert.Equal((0, 3), PttConfig.LoadSaved());
            Assert.Equal((false, 0, 3), (session.Ptt.AnyJoystick, session.Ptt.JoyId, session.Ptt.JoyButton));
        }
        finally { File.Delete(joystick); session.Dispose(); }
    }

    [Fact]
    public async Task TypedLineAnswersTheOtherDeviceQuestion()
    {
        var (start, session, _, output) = Start();
        using (session)
        {
            var asked = Task.Run(() => session.ConfirmOtherDevice!("Another device holds the node. Go ahead?"));
            Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("Go ahead? (y/n)"), 2000));
            await start.RunAsync("y");
            Assert.True(await asked);
        }
    }

    [Fact]
    public async Task NewUserSlipsGetTheListOrWhatToSet()
    {
        var (start, session, _, output) = Start();
        using (session)
        {
            await start.RunAsync("conect");
            Assert.Contains("Commands: profiles", output.ToString());
            await start.RunAsync("connect 2000");
            Assert.Contains("No profile: add one under Profiles in", output.ToString());
            await start.RunAsync("Secret x");                           // a command typed with capitals
            Assert.Contains("No profile chosen.", output.ToString());
            await start.RunAsync("dtmf 123");
            start.Tick();
            Assert.Contains("DTMF: not connected.", output.ToString());
        }
    }
}
