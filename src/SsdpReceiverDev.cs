/*
 * Holds one receiver record whose uuid, name, URL and PIN flag are fixed at construction, while
 * connection state, error text and last-update time stay writable. Identity rests on uuid alone:
 * both Equals overloads and GetHashCode compare or hash only that string, so two records with the
 * same uuid count as the same receiver in sets and dictionaries.
 */
using System;

namespace ConnectivitySender {
  public class SsdpReceiverDev {
    private string uuid;
    private string name;
    private string url;
    private bool requirePin;


    public SsdpReceiverDev(string uuid, string name, string url, bool requirePin) {
      this.uuid = uuid;
      this.name = name;
      this.url = url;
      this.requirePin = requirePin;
      this.Connecting = false;
      this.ErrorString = "";
      this.LastUpdateTime = DateTime.Now;
    }

    public SsdpReceiverDev Clone() {
      // The mutable status is copied too, so the clone keeps this object's Connecting, ErrorString
      // and LastUpdateTime rather than the constructor's defaults.
      return new SsdpReceiverDev(this.uuid, this.name, this.url, this.requirePin) { Connecting = this.Connecting, ErrorString = this.ErrorString, LastUpdateTime = this.LastUpdateTime };
    }

    // getter only
    public string Uuid { get { return this.uuid; } }

    // getter only
    public string Name { get { return this.name; } }

    // getter only
    public string Url { get { return this.url; } }

    // getter only
    public bool RequirePin { get { return this.requirePin; } }

    public bool Connecting { get; set; }

    public string ErrorString { get; set; }

    public DateTime LastUpdateTime { get; set; }

    public override bool Equals(Object obj) {

      if (obj == null)
        return false;

      SsdpReceiverDev p = obj as SsdpReceiverDev;
      // Casting to object forces a plain reference null check instead of any overloaded ==
      // operator.
      if ((object)p == null)
        return false;

      // Return true if the fields match:
      return (this.uuid == p.uuid);
    }

    public bool Equals(SsdpReceiverDev p) {
      // If parameter is null return false:
      if ((object)p == null)
        return false;

      // Return true if the fields match:
      return (this.uuid == p.uuid);
    }

    /// <summary>
    /// Hashing only uuid keeps the hash consistent with Equals, which also looks only at uuid.
    /// </summary>
    public override int GetHashCode() {
      return this.uuid.GetHashCode();
    }
  }
}
