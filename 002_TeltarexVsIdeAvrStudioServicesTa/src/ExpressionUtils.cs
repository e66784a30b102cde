/*
 * Evaluates C expressions in the top stack frame of the current debug target, using the target's
 * expressions proxy. From the result it derives a numeric value, symbol information, a data type
 * name, or whether a name is a local variable. Each static helper creates a throwaway instance to
 * call EvaluateInternal, which finds the target through the service provider, computes the
 * expression in frame 0 and then releases the proxy expression. EvaluateExpression works
 * separately: it goes through the Visual Studio debugger interfaces of a given thread and returns
 * the value as display text.
 */
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    public class ExpressionUtils
    {
        public static ulong Evaluate(string expression)
        {
            ValueInfo adressValue = null;
            ExpressionInfo projInfo = null;
            SymbolInfo symbolInfo = null;
            IStatus status;
            if (new ExpressionUtils().EvaluateInternal(expression, out projInfo, out adressValue, out symbolInfo, out status))
            {
                return adressValue.GetValueAsUlong();
            }
            // Zero is returned both when evaluation fails and when the real value is zero.
            return 0;
        }

        public static SymbolInfo GetSymbolInfo(string expression, out bool iSGdb)
        {
            iSGdb = false;
            ValueInfo adressValue = null;
            ExpressionInfo exprInfo = null;
            SymbolInfo symbolInfo = null;
            IStatus status;
            if (new ExpressionUtils().EvaluateInternal(expression, out exprInfo, out adressValue, out symbolInfo, out status))
            {
                // EvaluateInternal has already released the expression id on the proxy; only the
                // returned object is read here.
                if (exprInfo != null)
                {
                    iSGdb = exprInfo.IsGdb();
                }
             
                return symbolInfo;
            }

            // On failure this is whatever Compute left in symbolInfo, which may be null.
            return symbolInfo;
        }

        public static bool GetDatatypeofSymbol(string expression, out string dataType)
        {
            dataType = string.Empty;

            // Only the first ampersand is removed, so &retVal is looked up as retVal.
            expression = RemoveAmpSymbol(expression);

            if (String.IsNullOrEmpty(expression))
                return false;

            bool iSGdb;
            SymbolInfo symbolInfo = GetSymbolInfo(expression, out iSGdb);

            if (symbolInfo == null || String.IsNullOrEmpty(symbolInfo.Name))
            {
                return false;
            }



            // Example: a symbol name of int* yields int, and struct s {...} yields struct s with
            // its trailing space; a name with none of these characters is returned whole.
            var resultParts = symbolInfo.Name.Split('*', '{', '@', '(');    //for now, get only the datatype string as 1st part if any of * { @ (

            dataType = resultParts[0];
            return true;


        }
        /// <summary>
        /// Removes the & eg &retVal, where the symbol name value contains name with & before the name.
        /// </summary>
        /// <param name="expression">Expression str.</param>
        /// <returns>Removed &eg: retVal.</returns>
        private static string RemoveAmpSymbol(string expression)
        {
            if (string.IsNullOrEmpty(expression))
                return expression;
            string retStr = expression;
            int index = -1;
            if( (index = expression.IndexOf('&')) > -1)
            {
                return expression.Remove(index, 1);
            }

            return retStr;
        }

        public static bool IsThisLocalVariable(string expression, out bool multilocation)
        {
	        multilocation = false;
            bool iSGdb;
	        SymbolInfo symbolInfo = GetSymbolInfo(expression, out iSGdb);

	        if (symbolInfo == null || String.IsNullOrEmpty(symbolInfo.Name))
	        {
		        return false;
	        }
	        // Set before the local check, so a name that turns out not to be a local can still
	        // report multiple locations.
	        multilocation = symbolInfo.MultiLocation;
	        return new ExpressionUtils().IsThisLocalVar(expression);
        }

        private bool IsThisLocalVar(string expression)
        {
            // The expression can be either array, pointer or variable, need to extract variable name from the expression and verify the name with local vars list

            expression = expression.Replace('&', ' ');
            expression = expression.Replace('*', ' ');
            // Every & and * has become a space and only outer spaces are trimmed, so &buf matches
            // buf, but a[i] or p->x are compared exactly as written.
            expression = expression.Trim();

			DebugTarget target = GetCurrentTarget();
			if (target == null)
				return false;

			List<StackTraceInfo> cStackFrames = target.GetCurrentStacks();
			if (cStackFrames == null || cStackFrames.Count == 0)
				return false;

			// The children of the top frame's id are treated as its local context expressions; a
			// name matches only on exact, case-sensitive string equality.
			List<string> contextExpressionsIDList = target.ExpressionsProxy.GetChildren(cStackFrames[0].ID);

			foreach (string expressionID in contextExpressionsIDList)
			{
				ExpressionInfo exprInfo = target.ExpressionsProxy.GetContext(expressionID);
				if (exprInfo != null && exprInfo.Expression.Equals(expression))
					return true;
			}

			return false;
		}

        internal bool EvaluateInternal(string expression, out ExpressionInfo exprInfo, out ValueInfo adrValue, out SymbolInfo symbolInfo, out IStatus status)
        {
            DebugTarget target = GetCurrentTarget();
            // The outputs are cleared before any early return, so on failure callers see null.
            exprInfo = null;
            adrValue = null;
            symbolInfo = null;
            status = null;
            if (target == null)
                return false;
            List<StackTraceInfo> cStackFrames = target.GetCurrentStacks();
            if (cStackFrames == null || cStackFrames.Count == 0)
                return false;
            // C is passed as the language of the expression; the proxy's expression id is disposed
            // straight away because callers only use the returned info objects.
            if (target.ExpressionsProxy.Compute(cStackFrames[0].ID, "C", expression, out exprInfo, out adrValue, out symbolInfo, out status))
            {
                if (exprInfo != null)
                    target.ExpressionsProxy.Dispose(exprInfo.ID);
                return true;
            }
            return false;
        }

        //Retreives the current debug target
        protected DebugTarget GetCurrentTarget()
        {
            // Null when the target service is not registered, and then every evaluation fails
            // quietly.
            ITargetService iTargetService = ATServiceProvider.GetService<STargetService, ITargetService>();
            if (iTargetService == null)
                return null;
            return iTargetService.GetCurrentTarget();
        }

		#region evaluateExpression
		public static string EvaluateExpression(IDebugThread2 debugThread, uint radix, string expression)
		{
			string value = string.Empty;

			if (debugThread == null)
				return value;

			IEnumDebugFrameInfo2 pEnum;
			// The 10 is the radix used to format frame arguments; the enumerator is needed only to
			// reach the top frame.
			debugThread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_ARGS_ALL, 10, out pEnum);
			if (pEnum == null)
				return value;

			// get the top frame as at the moment we pause at a breakpoint or stepping.
			FRAMEINFO[] frames = new FRAMEINFO[1];
			uint numFetched = 0;
			// Only one frame is fetched; if none comes back, m_pFrame stays null and an empty
			// string is returned.
			pEnum.Next(1, frames, ref numFetched);
			if (frames[0].m_pFrame == null )
				return value;


			IDebugExpressionContext2 pExpressionCtx;
			frames[0].m_pFrame.GetExpressionContext(out pExpressionCtx);

			IDebugExpression2 pExpression;
			string errorStr;
			uint errorCode;
			// If parsing fails, the parser's error text is returned in place of a value, so
			// callers get an ordinary string either way.
			int hr = pExpressionCtx.ParseText(expression, enum_PARSEFLAGS.PARSE_EXPRESSION, radix, out pExpression, out errorStr, out errorCode);

			if (hr != VSConstants.S_OK)
			{
				return errorStr;
			}

			IDebugProperty2 pProperty;
			// EVAL_NOEVENTS evaluates synchronously without raising debugger events; if evaluation
			// fails, an empty string is returned.
			hr = pExpression.EvaluateSync(enum_EVALFLAGS.EVAL_NOEVENTS, 0, null, out pProperty);

			if (hr != VSConstants.S_OK)
				return value;

			DEBUG_PROPERTY_INFO[] sProprertyInfoA = new DEBUG_PROPERTY_INFO[1];
			// Only the value field is requested, formatted in the caller's radix, for example 16
			// for hex.
			hr = pProperty.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, radix, 0, null, 0, sProprertyInfoA);

			if (hr != VSConstants.S_OK)
				return value;

			value = sProprertyInfoA[0].bstrValue;

			return value;
		}
		#endregion


	}
}
