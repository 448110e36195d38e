/*
 * Declares two value types, NodeId and ServiceId, that each wrap a Guid. Equality, hashing,
 * ordering and text form all delegate to the Guid. Being distinct types, a NodeId is not accepted
 * where a ServiceId is expected, even when both hold the same Guid.
 */
using System;
using System.Net.Sockets;

namespace Eldelin
{
	public static class Soonet
	{
		public static void Shutdown()
		{
		}

		public static void Send()
		{
		}

		public struct NodeId : IComparable<NodeId>
		{
			public static readonly NodeId None = new NodeId(Guid.Empty);

			public NodeId(Guid id)
			{
				_id = id;
			}

			public Guid ToGuid()
			{
				return _id;
			}
			public byte[] ToByteArray()
			{
				return _id.ToByteArray();
			}
			public override string ToString()
			{
				return _id.ToString();
			}
			public bool Equals(NodeId o)
			{
				return _id.Equals(o._id);
			}
			public override bool Equals(object o)
			{
				// The type test rejects boxed values of any other type, including a ServiceId with
				// the same Guid.
				if(o == null || !(o is NodeId)) {
					return false;
				}
				return Equals((NodeId)o);
			}
			public override int GetHashCode()
			{
				return _id.GetHashCode();
			}
			public static bool operator ==(NodeId a, NodeId b)
			{
				return a.Equals(b);
			}
			public static bool operator !=(NodeId a, NodeId b)
			{
				return !(a == b);
			}
			/// <summary>
			/// Ordering follows Guid.CompareTo, so NodeId values can serve as sorted keys.
			/// </summary>
			public int CompareTo(NodeId o)
			{
				return _id.CompareTo(o._id);
			}
			Guid _id;
		}

		public struct ServiceId : IComparable<ServiceId>
		{
			public static readonly ServiceId None = new ServiceId(Guid.Empty);

			public ServiceId(Guid id)
			{
				_id = id;
			}

			public Guid ToGuid()
			{
				return _id;
			}
			public byte[] ToByteArray()
			{
				return _id.ToByteArray();
			}
			public override string ToString()
			{
				return _id.ToString();
			}
			public bool Equals(ServiceId o)
			{
				return _id.Equals(o._id);
			}
			public override bool Equals(object o)
			{
				if(o == null || !(o is ServiceId)) {
					return false;
				}
				return Equals((ServiceId)o);
			}
			public override int GetHashCode()
			{
				return _id.GetHashCode();
			}
			public static bool operator ==(ServiceId a, ServiceId b)
			{
				return a.Equals(b);
			}
			public static bool operator !=(ServiceId a, ServiceId b)
			{
				return !(a == b);
			}
			public int CompareTo(ServiceId o)
			{
				return _id.CompareTo(o._id);
			}
			Guid _id;
		}
	
	}
}
