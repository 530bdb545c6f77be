/*
 * Lets a component supply an inverse mass value through GetInvMass.
 */
namespace AldeTec.Unity
{
	public interface IGGRigidbodyMassOverrideComponent
	{
		float GetInvMass();
	}
}
