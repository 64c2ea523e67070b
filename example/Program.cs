namespace Example
{
	/// <summary>Does the host's part: builds host document A with its steel model and runs each job on it.</summary>
	internal static class Program
	{
		static void Main()
		{
			HostModel a = HostModel.Build();
			HostModel.Print(a.Doc, "Document A:");
			CopyPasteJob.Run(a);
			MaterialJob.Run(a);
			BeamProfileJob.Run(a);
			IncrementJob.Run(a);
			RegenJob.Run(a);
			SyncJob.Run(a);
		}
	}
}
