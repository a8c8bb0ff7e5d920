/*
 * Results of loading a resource: a success carries the resource and whether its version changed,
 * and a failure carries the attempted path and an exception; callers tell the two apart by
 * subclass type.
 */
using System;

namespace SolbeTec.Resources
{
	public abstract class ResourceBaseLoadResult
	{
		protected ResourceBaseLoadResult()
		{
		}
	}
	
	public class ResourceBaseLoadSuccess : ResourceBaseLoadResult
	{
		public readonly ResourceBase     Resource;
		public readonly bool WasVersionChanged;
		
		public ResourceBaseLoadSuccess(ResourceBase resource, bool wasVersionChanged)
		{
			Resource = resource;
			WasVersionChanged = wasVersionChanged;
		}
	}
	
	public class ResourceBaseLoadFailed : ResourceBaseLoadResult
	{
		public readonly string    AttemptedPath;
		public readonly Exception SerialiseException;
		
		public ResourceBaseLoadFailed(string attemptedPath, Exception serialiseException)
		{
			AttemptedPath = attemptedPath;
			SerialiseException = serialiseException;
		}
	}
}
