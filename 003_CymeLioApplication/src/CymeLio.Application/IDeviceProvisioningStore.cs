/*
 * Declares an empty marker interface with no members.
 */
namespace CymeLio.Application;

public interface IDeviceProvisioningStore;
