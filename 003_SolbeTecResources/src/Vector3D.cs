/*
 * A struct of three doubles for DataContract serialization; its copy constructor copies X, Y and Z
 * and is used by Matrix3d.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources;

[DataContract]
public struct Vector3d
{
	[DataMember]
	public double X;

	[DataMember]
	public double Y;

	[DataMember]
	public double Z;

	public Vector3d(double x, double y, double z)
	{
		X = x; 
		Y = y; 
		Z = z;
	}

	public Vector3d(Vector3d _rhs)
	{
		X = _rhs.X;
		Y = _rhs.Y;
		Z = _rhs.Z;
	}
}
