namespace ZalriTix.Commun
{
	public static class AffichagePropre
	{
		/// <summary>
		/// Garde la fenêtre transparente jusqu'à son premier affichage complet, pour éviter de voir
		/// les contrôles se dessiner. Sans effet si la fenêtre est déjà partiellement transparente.
		/// </summary>
		public static void Active(Form f)
		{
			// A form that is already translucent keeps its own opacity.
			if (f.Opacity < 1)
				return;
			f.Opacity = 0;
			f.Shown += (s, e) =>
			{
				// The call is queued after Shown so the controls have drawn before opacity goes
				// back to 1.
				f.BeginInvoke(new Action(() =>
				{
					if (f.IsDisposed)
						return;
					try
					{
						f.Refresh();
					}
					catch { }
					f.Opacity = 1;
				}));
			};
		}
	}
}
