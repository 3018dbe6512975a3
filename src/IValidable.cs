/*
 * Implemented by anything that can check itself and report a Validity.
 */
namespace Distropine {
    public interface IValidable {
        Validity TestValidity();
    }
}
