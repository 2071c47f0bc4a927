/*
 * Compiles a C# script file into a temporary DLL, loads it, and calls its static methods by name
 * to update a player rotation angle in place through a native float pointer. All state is static
 * and shared: LoadScriptData must succeed before UpdatePlayerRotation does anything, and each load
 * resets everything from the previous one. Initialize narrows the domain's security policy so that
 * loaded code gets only the permission to execute. Methods report 0 on success and a negative code
 * on failure rather than throwing.
 */
using System;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;

// Provides interface to managed code portion of scripting engine.
public sealed class ScriptEngine
{
    // Compiled script assembly
    private static Assembly pScriptAssembly = null;
    // Script class reference
    private static Type pScriptType = null;
    // File the compiled script assembly is written to
    private static String pSavedFile = null;
    // To preserve script logic, defines whether UpdatexXXX methods can still
    // be called
    private static bool canUpdatePosition = true;
    private static bool canUpdateRotationX = true;
    private static bool canUpdateRotationY = true;
    private static bool canUpdateRotationZ = true;
    // Used to notify the calling native script module only once
    private static bool hasNotifiedSecurityException = false;

    /// <summary>
    /// Puts the engine back to its unloaded state and re-enables all update methods, so flags from
    /// one script never carry over to the next.
    /// </summary>
    private static void ResetObjects()
    {
        pScriptAssembly = null;
        pScriptType = null;

        canUpdatePosition = true;
        canUpdateRotationX = true;
        canUpdateRotationY = true;
        canUpdateRotationZ = true;
        hasNotifiedSecurityException = false;

        // Deletion errors are ignored, and the path is cleared anyway, so a reset never fails.
        if ((pSavedFile != null) && (pSavedFile.Length > 0))
        {
            try
            {
                File.Delete(pSavedFile);
            }
            catch (Exception)
            {
            }
            pSavedFile = null;
        }
    }

    // Restricts overall script operations
    public static int Initialize()
    {
        PolicyLevel pLevel;
        PermissionSet pPermissionSet;

        try 
        {
            // The new policy level grants only Execution to its root code group. Demand first
            // checks that the current call stack holds that permission, and any failure in these
            // steps returns the failure code.
            pLevel = PolicyLevel.CreateAppDomainLevel();
            pPermissionSet = new PermissionSet(PermissionState.None);
            pPermissionSet.AddPermission(new 
                SecurityPermission(SecurityPermissionFlag.Execution));
            // Now demand the allowed permission
            pPermissionSet.Demand();
            // Make it active
            pLevel.RootCodeGroup.PolicyStatement = new 
                PolicyStatement(pPermissionSet);

            AppDomain.CurrentDomain.SetAppDomainPolicy(pLevel);
        }
        catch (Exception)
        {
            return unchecked((int)0x80004005);
        }

        return 0x00;
    }

    // Loads script data from specified file
    public static int LoadScriptData(String pScriptName)
    {
        // Always re-initialize
        ResetObjects();

        StreamReader pStreamReader = null;
        String pBuffer;

        // Null or empty names return the argument error code before any reset work can fail.
        if ((pScriptName == null) || (pScriptName.Length == 0))
        {
            return unchecked((int)0x80070057);
        }
        
        try 
        {
            pStreamReader = new StreamReader(pScriptName);
            pBuffer = pStreamReader.ReadToEnd();

            // An empty file is treated as a bad argument, not as a failed compile.
            if ((pBuffer != null) && (pBuffer.Length > 0))
            {
                ICodeCompiler pICC = new CSharpCodeProvider().CreateCompiler();
                CompilerParameters pICP = new CompilerParameters();

                // Do not generate executable
                pICP.GenerateExecutable = false;

                // The compiler writes the assembly to a file on disk at this path. ResetObjects
                // later deletes it.
                pSavedFile = String.Concat(Path.GetTempFileName(), ".dll");
                pICP.GenerateInMemory = false;
                pICP.OutputAssembly = pSavedFile;

                // Compile source
                CompilerResults pICR = pICC.CompileAssemblyFromSource(
                    pICP, pBuffer);
                // Any entry in the error collection fails the load, and the partly set state stays
                // until the next reset.
                if (pICR.Errors.Count > 0)
                {
                    return unchecked((int)0x80004005);
                }

                // Get assembly
                pScriptAssembly = Assembly.LoadFrom(pICR.PathToAssembly);

                // Get type reference & clear assembly
                pScriptType = pScriptAssembly.GetType("ScriptClass", 
                    false, // Shouldn't throw on error
                    true); // Ignore case
                // The compiled code must contain a type named ScriptClass, matched ignoring case,
                // so "scriptclass" would also be found.
                if (pScriptType == null)
                {
                    pScriptAssembly = null;
                    pScriptType = null;
                    return unchecked((int)0x80004005);
                }
            }
            else
            {
                return unchecked((int)0x80070057);
            }

            return 0x00;
        }
        catch (Exception pEX)
        {
            // The exception text goes to an attached debugger, and the reset also deletes the
            // temporary DLL.
            Debugger.Log(0, null, pEX.ToString());
            ResetObjects();
            return unchecked((int)0x80004005);
        }
        finally
        {
            // Runs on every exit, including the early returns inside the try block.
            if (pStreamReader != null)
            {
                pStreamReader.Dispose();
            }
        }
    }

    // Updates player rotation
    public static unsafe int UpdatePlayerRotation(String pMethodName, 
        double appTime, float* pAngle)
    {
        // The pointer is checked first so that it is never dereferenced when null.
        if (pAngle == null)
        {
            return unchecked((int)0x80070057);
        }

        if ((pMethodName == null) || (pMethodName.Length == 0))
        {
            return unchecked((int)0x80070057);
        }

        if ((pScriptAssembly != null) && (pScriptType != null))
        {
            // Only these three names can be disabled. Once one of them has thrown, it is refused
            // until the next LoadScriptData. Any other method name is always attempted.
            if (pMethodName.Equals("UpdateRotationX") && !canUpdateRotationX)
            {
                return unchecked((int)0x80004005);
            }

            if (pMethodName.Equals("UpdateRotationY") && !canUpdateRotationY)
            {
                return unchecked((int)0x80004005);
            }

            if (pMethodName.Equals("UpdateRotationZ") && !canUpdateRotationZ)
            {
                return unchecked((int)0x80004005);
            }

            try
            {
                // The angle is passed in a reused argument array so that a ref float parameter can
                // write back into slot 1. For example, if 1.5 goes in and the script adds 0.25,
                // 1.75 is copied back to the pointer.
                object[] pParamRef = new object[2];

                pParamRef[0] = appTime;
                pParamRef[1] = *pAngle;

                pScriptType.InvokeMember(pMethodName, 
                    BindingFlags.DeclaredOnly | BindingFlags.Static | 
                    BindingFlags.Public | BindingFlags.NonPublic | 
                    BindingFlags.InvokeMethod,
                    null, null, pParamRef);

                *pAngle = (float)pParamRef[1];
            }
            catch (Exception)
            {
                // A throwing script method or a value that is not a float lands here and disables
                // the matching axis method.
                if (pMethodName.Equals("UpdateRotationX"))
                {
                    canUpdateRotationX = false;
                }

                if (pMethodName.Equals("UpdateRotationY"))
                {
                    canUpdateRotationY = false;
                }

                if (pMethodName.Equals("UpdateRotationZ"))
                {
                    canUpdateRotationZ = false;
                }

                return unchecked((int)0x80004005);
            }

            return 0x00;
        }

        // Reached when no script has been loaded successfully.
        return unchecked((int)0x80004005);
    }
};
