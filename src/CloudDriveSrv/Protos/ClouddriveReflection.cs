/*
 * Exposes a protobuf file descriptor, kept in a private static field, through a read-only static
 * property, with some compiler warnings turned off.
 */
#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace CloudDriveSrv.Protos {

  public static partial class ClouddriveReflection {

    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Returns the field as it stands, so callers get null until something assigns the descriptor.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }

  }

}

#endregion
