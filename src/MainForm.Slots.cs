/*
 * Keeps the per-display list of memory slots in _settings.Slots, where each SlotEntry is keyed by
 * device address and slot number, in step with what was sent and with the copies held by
 * SlotStore. Every change saves the settings and then calls RefreshSlotList, which rebuilds the
 * list view and the preview of a single selected slot. The order of a display's entries is its
 * playlist order, and MoveSelectedSlots reorders it. Play and delete commands are built by
 * LedProtocol and sent with SendAsync. In direct mode, playing first resends stored copies to
 * bring the display back from a single picture.
 */
using System.Globalization;

namespace PixelShow;

// In het geheugen op het display bewaarde slots bijhouden, afspelen en herstellen
partial class MainForm
{
	/// <summary>Bewaart of vervangt de metadata van een slot en werkt de lijst bij.</summary>
	void RegisterSlotFor(ulong key, int slot, string name, string kind, string? copyFile)
	{
		// Entries are identified by device key plus slot number. A new entry joins the playlist.
		var existing = _settings.Slots.FirstOrDefault(s => s.Device == key && s.Slot == slot);
		if (existing == null)
		{
			_settings.Slots.Add(new SlotEntry
			{
				Device = key,
				Slot = slot,
				Name = name,
				Kind = kind,
				Saved = DateTime.Now,
				CopyFile = copyFile,
				InPlaylist = true
			});
		}
		else
		{
			// Zonder nieuwe kopie vervalt de oude kopie
			if (existing.CopyFile != null && copyFile == null)
			{
				// Called while the entry still holds the old CopyFile, before it is overwritten
				// below.
				SlotStore.Delete(key, existing);
			}
			// Replacing keeps the entry's position in the list and its InPlaylist flag.
			existing.Name = name;
			existing.Kind = kind;
			existing.Saved = DateTime.Now;
			existing.CopyFile = copyFile;
		}
		_settings.Save();
		RefreshSlotList();
	}

	void RefreshSlotList()
	{
		// With no display selected, the key is 0 and the filter below yields nothing, so the list
		// stays empty.
		var key = _selCtx?.Entry.Address ?? 0;
		// The selection is remembered by slot number before the items are cleared, then restored
		// per item.
		var sel = SelectedSlots().ToHashSet();
		// The flag is raised for the whole rebuild and lowered in the finally block, even if
		// building an item throws.
		_refreshingSlots = true;
		_slotList.BeginUpdate();
		try
		{
			_slotList.Items.Clear();
			foreach (var s in _settings.Slots.Where(x => x.Device == key && key != 0))
			{
				// Tag holds the slot number as an int, which SelectedSlots reads back.
				var item = new ListViewItem(s.Slot.ToString(CultureInfo.InvariantCulture)) { Tag = s.Slot };
				item.SubItems.Add(Loc.T(s.Name));
				item.SubItems.Add(Loc.T(s.Kind));
				item.SubItems.Add(Loc.T(SlotStore.Exists(key, s) ? "ja" : "nee"));
				item.SubItems.Add(s.Saved.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture));
				_slotList.Items.Add(item);
				item.Selected = sel.Contains(s.Slot);
			}
		}
		finally
		{
			_slotList.EndUpdate();
			_refreshingSlots = false;
		}
		UpdateSlotPreview();
	}

	/// <summary>Toont de voorbeeldweergave van het geselecteerde slot, op basis van de bewaarde kopie.</summary>
	void UpdateSlotPreview()
	{
		var old = _slotPreviewFrames;
		_slotPreviewFrames = [];
		var delays = new List<int>();
		try
		{
			// A preview is only shown for exactly one selected row. Any read or decode error in
			// the try block leaves the preview empty.
			if (_selCtx != null && _slotList.SelectedItems.Count == 1 && _slotList.SelectedItems[0].Tag is int s)
			{
				var key = _selCtx.Entry.Address;
				var slot = _settings.Slots.FirstOrDefault(x => x.Device == key && x.Slot == s);
				var data = slot == null ? null : SlotStore.Read(key, slot);
				if (data != null)
				{
					using var ms = new MemoryStream(data);
					(_slotPreviewFrames, delays) = ImageTools.Load(ms);
				}
			}
		}
		catch
		{
			_slotPreviewFrames = [];
			delays = [];
		}
		_slotPreview.SetFrames(_slotPreviewFrames, delays);
		// The old preview frames are disposed only after the preview holds the new list.
		ImageTools.DisposeAll(old);
	}

	List<int> SelectedSlots()
		=> _slotList.SelectedItems.Cast<ListViewItem>().Select(i => (int)i.Tag!).ToList();
	/// <summary>De geselecteerde slots; bij geen selectie alle afspeelslots.</summary>
	List<int> SelectedOrPlaylistSlots()
	{
		var selected = SelectedSlots();
		// Without a selection, this returns the playlist slots. Otherwise it returns the selected
		// slots in playlist order rather than click order, dropping any that have no entry.
		return selected.Count == 0
			? PlaylistSlots()
			: CurrentSlotEntries().Where(e => selected.Contains(e.Slot)).Select(e => e.Slot).ToList();
	}

	/// <summary>Alle slots van het huidige display.</summary>
	List<int> AllSlots() => CurrentSlotEntries().Select(s => s.Slot).ToList();
	/// <summary>Alle afspeelslots op het display.</summary>
	List<int> PlaylistSlots() => CurrentSlotEntries().Where(s => s.InPlaylist).Select(s => s.Slot).ToList();
	/// <summary>
	/// Each selected slot swaps with a neighbour only if that neighbour is not selected, so
	/// adjacent selections move as a block. For example, [1,2,3,4] with {3,4} moved up gives
	/// [1,3,4,2]. A selected slot already at the edge stays put.
	/// </summary>
	void MoveSelectedSlots(int direction)
	{
		var selected = SelectedSlots().ToHashSet();
		if (selected.Count == 0)
		{
			return;
		}
		// De lijst gaat in playlistvolgorde naar het display (het eerste slot is het beginscherm):
		// omhoog betekent dus eerder afspelen
		var entries = CurrentSlotEntries().ToList();
		if (direction < 0)
		{
			for (var i = 1; i < entries.Count; i++)
			{
				if (selected.Contains(entries[i].Slot) && !selected.Contains(entries[i - 1].Slot))
				{
					(entries[i - 1], entries[i]) = (entries[i], entries[i - 1]);
				}
			}
		}
		else
		{
			for (var i = entries.Count - 2; i >= 0; i--)
			{
				if (selected.Contains(entries[i].Slot) && !selected.Contains(entries[i + 1].Slot))
				{
					(entries[i], entries[i + 1]) = (entries[i + 1], entries[i]);
				}
			}
		}
		// This display's entries are removed and re-added in the new order at the end of the list.
		// Entries for other displays are untouched.
		_settings.Slots.RemoveAll(s => s.Device == DeviceKey);
		_settings.Slots.AddRange(entries);
		_settings.Save();
		RefreshSlotList();
	}

	void AddSlotManually()
	{
		using var dlg = new AddSlotForm(NextFreeSlot());
		if (dlg.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}
		// A slot number that is already tracked is rejected rather than duplicated.
		if (CurrentSlotEntries().Any(s => s.Slot == dlg.Slot))
		{
			_status.Text = $"Slot {dlg.Slot} staat al in de lijst.";
			return;
		}
		// Manually added slots have kind "Onbekend" and no stored copy.
		_settings.Slots.Add(new SlotEntry { Device = DeviceKey, Slot = dlg.Slot, Name = dlg.SlotName, Kind = "Onbekend", Saved = DateTime.Now, InPlaylist = true });
		_settings.Save();
		RefreshSlotList();
	}

	/// <summary>Na het sturen van een los plaatje de slotstand herstellen door een of meer bewaarde slots opnieuw te sturen.</summary>
	async Task RestoreSlotModeAsync(IReadOnlyList<int> wanted)
	{
		// Only entries with a stored copy can be resent.
		var available = CurrentSlotEntries().Where(e => SlotStore.Exists(DeviceKey, e)).ToList();
		// Alleen kopieën die PixelShow zelf heeft bewaard, zijn herstelbaar.
		var repair = Cur.Entry.SwitchMode switch
		{
			(int)SwitchMode.All => available,
			(int)SwitchMode.Fixed => [available.FirstOrDefault(e => e.Slot == Cur.Entry.TriggerSlot) ?? throw new ApiException(409,
				$"Het display toont een los plaatje en slot {Cur.Entry.TriggerSlot} is als triggerslot gekozen, maar PixelShow heeft daar geen kopie van. Kies een ander triggerslot, of stuur eerst iets naar dat slot.")],
			(int)SwitchMode.FirstWithCopy => [available.FirstOrDefault(e => wanted.Contains(e.Slot)) ?? available.FirstOrDefault()],
			// Bij voorkeur het laatst gespeelde slot
			_ => [available.FirstOrDefault(e => e.Slot == _lastSlot) ?? available.FirstOrDefault()]
		};
		// OfType drops the null from a FirstOrDefault that found nothing, so an empty available
		// list ends in the 409 error below.
		var toRepair = repair.OfType<SlotEntry>().ToList();
		if (toRepair.Count == 0)
		{
			throw new ApiException(409, "Het display toont een los plaatje en PixelShow heeft geen kopie van een slot om de slotstand te herstellen. Stuur eerst iets met \"Ook opslaan in geheugenslot\".");
		}
		AddLog("Het display toont een los plaatje; slotstand wordt hersteld door " +
			(toRepair.Count == 1 ? $"slot {toRepair[0].Slot}" : $"{toRepair.Count} slots") + " opnieuw te sturen.");
		foreach (var s in toRepair)
		{
			// Copies are resent one by one in playlist order. An unreadable copy stops the restore
			// with a 409.
			var data = SlotStore.Read(DeviceKey, s) ?? throw new ApiException(409, $"De kopie van slot {s.Slot} is onleesbaar.");
			await SendFileCoreAsync(data, SlotStore.IsGif(s), s.Slot, "slot opnieuw", $"slot {s.Slot} ({s.Name})");
		}
		// Het display even de tijd geven om het ontvangene te verwerken
		await Task.Delay(400);
	}

	// ---------- slots ----------

	/// <param name="slots">De te spelen slots in playlistvolgorde; het eerste is het beginscherm.</param>
	async Task PlaySlotsCoreAsync(IReadOnlyList<int> slots)
	{
		if (slots.Count == 0)
		{
			throw new ApiException(400, "Kies eerst een of meer geheugenslots (markeer een of meer rijen).");
		}
		EnsureReady();
		var cmd = LedProtocol.PlaySlots(slots.Select(s => (byte)s).ToList());
		// In direct mode, the restore and the play command run together inside one BusyAsync call,
		// with the restore first.
		if (_directMode)
		{
			await BusyAsync(async () =>
			{
				await RestoreSlotModeAsync(slots);
				await SendAsync(cmd);
			});
		}
		else
		{
			await SendAsync(cmd);
		}
	}

	async Task DeleteSlotsCoreAsync(IReadOnlyList<int> slots)
	{
		if (slots.Count == 0)
		{
			throw new ApiException(400, "Kies eerst een of meer geheugenslots.");
		}
		EnsureReady();
		// The display is told first. If SendAsync throws, the local copies and entries are kept.
		await SendAsync(LedProtocol.DeleteSlots(slots.Select(s => (byte)s).ToList()));
		// ToList takes a snapshot, so the copies are deleted before RemoveAll changes the list.
		foreach (var slot in CurrentSlotEntries().Where(s => slots.Contains(s.Slot)).ToList())
		{
			SlotStore.Delete(DeviceKey, slot);
		}
		_settings.Slots.RemoveAll(s => s.Device == DeviceKey && slots.Contains(s.Slot));
		_settings.Save();
		RefreshSlotList();
	}

	void ConfirmDeleteSelectedSlots()
	{
		var slots = SelectedSlots();
		if (slots.Count == 0)
		{
			_status.Text = "Kies eerst een of meer geheugenslots.";
			return;
		}
		// The default button is No, so pressing Enter does not wipe the slots.
		if (MessageBox.Show(this, $"{slots.Count} geheugenslot(s) op het display wissen? De kopieën in PixelShow gaan ook weg.",
			"PixelShow", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
		{
			RunUi(() => DeleteSlotsCoreAsync(slots));
		}
	}

	void ConfirmClearSlotAdministration()
	{
		if (MessageBox.Show(this, "De lijst met bijgehouden geheugenslots en de bewaarde kopieën leegmaken? Het display zelf blijft ongewijzigd.",
			"PixelShow", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
		{
			return;
		}
		// Only this display's local copies and entries are removed; no command goes to the
		// display.
		SlotStore.DeleteAll(DeviceKey);
		_settings.Slots.RemoveAll(s => s.Device == DeviceKey);
		_settings.Save();
		RefreshSlotList();
	}
}
