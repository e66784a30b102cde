/*
 * Expression service. Create builds an expression under a parent context id in a given language,
 * returns a String id and reports an out IStatus. Ids are then used to get, evaluate, assign, list
 * children of, dispose or queue disposal. Listeners are told, by context id, when a value changes.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Util;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{

	public interface IExpressions : IService
	{
		ExpressionInfo GetContext(String id);
		List<String> GetChildren(String id);
		String Create(String parentContextId, String language, String expression, out Teltarex.Studio.Services.IStatus status);
		void Dispose(String id);
		void QueueDispose(String id);
		ValueInfo Evaluate(String id);
		bool Assign(String id, String value);
		void AddListener(IExpressionsListener listener);
		void RemoveListener(IExpressionsListener listener);
	}
	
	public interface IExpressionsListener 
	{
		void valueChanged(String contextId);
	}
}
