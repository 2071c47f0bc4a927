// Example host: stands in for the native script module that calls ScriptEngine.
using System;

public static unsafe class Example
{
    public static int Main(String[] args)
    {
        // Mono resolves the domain policy against the domain's evidence and
        // fills that only when it is read: else Initialize fails (0x80004005)
        object pEvidence = AppDomain.CurrentDomain.Evidence;
        Console.WriteLine("Initialize: 0x{0:X8}", ScriptEngine.Initialize());

        // args[0] is the script path and must be given; a nonzero load result ends the run with
        // exit code 1.
        int hr = ScriptEngine.LoadScriptData(args[0]);
        Console.WriteLine("LoadScriptData: 0x{0:X8}", hr);
        if (hr != 0)
        {
            return 1;
        }

        String[] pAxes = { "UpdateRotationX", "UpdateRotationY", "UpdateRotationZ" };
        float[] pAngles = new float[3];
        for (int frame = 0; frame < 5; frame++)
        {
            // Frames run at appTime 0, 0.5, 1, 1.5 and 2.
            double appTime = frame * 0.5;
            String pFailures = "";
            for (int i = 0; i < 3; i++)
            {
                // Pinning lets the script write the angle back in place, so each frame starts from
                // the previous frame's angles.
                fixed (float* pAngle = &pAngles[i])
                {
                    hr = ScriptEngine.UpdatePlayerRotation(pAxes[i], appTime, pAngle);
                }
                if (hr != 0)
                {
                    pFailures += String.Format(" {0}: 0x{1:X8}", pAxes[i], hr);
                }
            }
            Console.WriteLine("appTime {0}: x {1}, y {2}, z {3}{4}",
                appTime, pAngles[0], pAngles[1], pAngles[2], pFailures);
        }
        return 0;
    }
}
