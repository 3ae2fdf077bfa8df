using System.Runtime.InteropServices;

// Rhino identifies a plug-in by its assembly Guid; it must never change between releases.
[assembly: Guid("C30CA54D-2BFB-4B9B-8A68-3C0504A8547B")]
