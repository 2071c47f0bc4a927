/*
 * Xunit tests drive ScriptEngine's static API through its HRESULT returns. Load writes script
 * source to a temp file for LoadScriptData, and Rotate pins a float so UpdatePlayerRotation can
 * write the angle back through a pointer. The tests check that Initialize succeeds only once, that
 * loads reject empty and bad input, and that a throwing script method refuses its axis until a
 * reload.
 */
using System;
using System.IO;
using Xunit;

// ScriptEngine is all static state: one class, so the tests run in sequence.
public unsafe class ScriptEngineTests
{
    /// <summary>
    /// Standard COM HRESULTs; unchecked lets these high-bit hex literals convert to negative ints.
    /// </summary>
    private const int E_FAIL = unchecked((int)0x80004005);
    private const int E_INVALIDARG = unchecked((int)0x80070057);
    private static readonly String[] Axes =
        { "UpdateRotationX", "UpdateRotationY", "UpdateRotationZ" };

    // Each axis doubles the angle and adds appTime; a negative appTime throws
    private const String Script = @"public class ScriptClass
    {
        static float Step(double appTime, float angle)
        {
            if (appTime < 0) throw new System.InvalidOperationException();
            return angle * 2 + (float)appTime;
        }
        public static void UpdateRotationX(double appTime, ref float angle) { angle = Step(appTime, angle); }
        public static void UpdateRotationY(double appTime, ref float angle) { angle = Step(appTime, angle); }
        public static void UpdateRotationZ(double appTime, ref float angle) { angle = Step(appTime, angle); }
    }";

    private static int Load(String pSource)
    {
        // GetTempFileName creates the file, and the finally deletes it even when LoadScriptData
        // throws.
        String pPath = Path.GetTempFileName();
        File.WriteAllText(pPath, pSource);
        try
        {
            return ScriptEngine.LoadScriptData(pPath);
        }
        finally
        {
            File.Delete(pPath);
        }
    }

    private static int Rotate(String pMethodName, double appTime, ref float angle)
    {
        // Pinning keeps the caller's variable in place while the engine writes through the
        // pointer, so the new angle lands in angle.
        fixed (float* pAngle = &angle)
        {
            return ScriptEngine.UpdatePlayerRotation(pMethodName, appTime, pAngle);
        }
    }

    [Fact]
    public void InitializeSetsTheDomainPolicyOnce()
    {
        // Mono fills the domain's evidence, which the policy is resolved
        // against, only once it is read; the host reads it too
        Assert.NotNull(AppDomain.CurrentDomain.Evidence);
        Assert.Equal(0, ScriptEngine.Initialize());
        // A second call returns E_FAIL instead of setting the policy again.
        Assert.Equal(E_FAIL, ScriptEngine.Initialize());
    }

    [Fact]
    public void LoadedScriptRotatesTheAngle()
    {
        Assert.Equal(0, Load(Script));
        float angle = 1.5f;
        Assert.Equal(0, Rotate("UpdateRotationY", 0.25, ref angle));
        // Step gives 1.5 * 2 + 0.25 = 3.25, which is exact in float.
        Assert.Equal(3.25f, angle);
    }

    [Fact]
    public void LoadScriptDataErrors()
    {
        Assert.Equal(E_INVALIDARG, ScriptEngine.LoadScriptData(""));
        // An empty file is an invalid argument like an empty path, whereas a missing file,
        // unparsable source or source without ScriptClass gives E_FAIL.
        Assert.Equal(E_INVALIDARG, Load(""));
        Assert.Equal(E_FAIL, ScriptEngine.LoadScriptData(
            Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cs")));
        Assert.Equal(E_FAIL, Load("public class ScriptClass {"));
        Assert.Equal(E_FAIL, Load("public class OtherClass {}"));
    }

    [Fact]
    public void UpdatePlayerRotationRules()
    {
        float angle = 0;
        Assert.Equal(E_INVALIDARG,
            ScriptEngine.UpdatePlayerRotation("UpdateRotationX", 0, null));
        Assert.Equal(E_INVALIDARG, Rotate("", 0, ref angle));
        // A failed load leaves no script
        Assert.Equal(E_INVALIDARG, ScriptEngine.LoadScriptData(""));
        Assert.Equal(E_FAIL, Rotate("UpdateRotationX", 0, ref angle));

        // A throw refuses its axis only, until the next load
        foreach (String pFailed in Axes)
        {
            Assert.Equal(0, Load(Script));
            // A negative appTime makes Step throw, which comes back as E_FAIL.
            Assert.Equal(E_FAIL, Rotate(pFailed, -1, ref angle));
            foreach (String pAxis in Axes)
            {
                Assert.Equal(pAxis == pFailed ? E_FAIL : 0, Rotate(pAxis, 1, ref angle));
            }
        }
        // Reloading also clears the Z refusal left by the loop's last pass.
        Assert.Equal(0, Load(Script));
        Assert.Equal(0, Rotate("UpdateRotationZ", 1, ref angle));
    }
}
