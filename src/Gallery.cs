/*
 * Lets the user pick device images for the case passed in by the caller, then collect extra case
 * fields before returning. OnCreate reads the case details, database path and allowed extensions
 * from the launching intent, and lists MediaStore images newest first into a three-column grid.
 * The activity and GalleryAdapter share one BaseGalleryItem list, so the click handlers change
 * Selected flags and a running count, then ask the adapter to redraw. The make-selection button
 * gathers the chosen paths, loads field definitions from SQLite and builds input controls in a
 * confirm dialog. The dialog's OK handler checks those controls and returns names, values and
 * paths as the activity result.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;

using SQLite;
using Newtonsoft.Json;

using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Widget;
using Android.Database;
using Android.Graphics;
using Android.Util;
using Android.Provider;
using Android.Views;
using Android.Runtime;
using Android.Locations;
using Android.Telephony;
using Android.Content.PM;


namespace CSImageUpload
{
    /// <summary>
    /// The screen is locked to portrait.
    /// </summary>
    [Activity(Label = "CrimeScene Image Selection", Icon = "@drawable/ic_dcsicon", ScreenOrientation=ScreenOrientation.Portrait)]	
	public class Gallery : Activity
	{
        /// <summary>
        /// Filled from the launching intent's extras in OnCreate. m_sDBPath is the SQLite file
        /// opened each time the selection is confirmed.
        /// </summary>
        string m_sCaseID = "";
        string m_sCaseID_LABEL = "";
        string m_sCaseType = "";
        string m_sCaseType_LABEL = "";
        string m_sDBPath = "";

        LinearLayout llGallery;
        LinearLayout llAdditionalFields;
        TextView lblCaseID;
        Button btnMakeSelection;

        GridView grdPhotos;
        CheckBox chkSelection;
                
        /// <summary>
        /// This exact list object is handed to GalleryAdapter, so Selected changes made here are
        /// what the grid draws after NotifyDataSetChanged.
        /// </summary>
        List<BaseGalleryItem> m_oUserList;
        GalleryAdapter m_oAdapter;
        int m_iImgCount;
        Bitmap[] m_oImageList;
        string[] m_oImagePaths;
        /// <summary>
        /// Running count of selected items, kept by the grid and select-all handlers. Comparing it
        /// with m_oUserList.Count decides the select-all checkbox state.
        /// </summary>
        int m_iSelectedItems;
        /// <summary>
        /// Set just before code changes chkSelection.Checked, so the CheckedChange handler skips
        /// its bulk select or clear for that one event.
        /// </summary>
        bool m_bSkipCheck;
        List<string> m_oImgUploadList;
        IList<string> m_oValidFileExtensions;
        /// <summary>
        /// Rebuilt from the database on every tap of the selection button. The OK handler pairs
        /// these fields with the dialog's input controls by position, so their order must match the
        /// order in which the controls are added.
        /// </summary>
        List<AdditionalField> m_oAdditionalFields;
        List<string> m_oAdditionalFieldNames;
        List<string> m_oAdditionalFieldValues;
		
		protected override void OnCreate (Bundle savedInstanceState)
		{			
			base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.gallery);

            llGallery = FindViewById<LinearLayout>(Resource.Id.Gallery);
            lblCaseID = FindViewById<TextView>(Resource.Id.lblCaseID);
            btnMakeSelection = FindViewById<Button>(Resource.Id.btnMakeSelection);

            Intent oIntent = Intent;
            m_sDBPath = oIntent.GetStringExtra(Constants.DB_PATH);
            m_sCaseID = oIntent.GetStringExtra(Constants.CASE_NUMBER);
            m_sCaseID_LABEL = oIntent.GetStringExtra(Constants.CASE_NUMBER_LABEL);
            m_sCaseType = oIntent.GetStringExtra(Constants.CASE_TYPE);
            m_sCaseType_LABEL = oIntent.GetStringExtra(Constants.CASE_TYPE_LABEL);
            m_oValidFileExtensions = oIntent.GetStringArrayListExtra(Constants.VALID_EXTENSIONS);

			// With a label of "Case Number" and case "123", this shows "Case #: 123".
			lblCaseID.Text = m_sCaseID_LABEL.Replace("Number", "#") + ": " + m_sCaseID;
			
			chkSelection = new CheckBox(this);
			chkSelection.Text = "Select All Items";
			// Index 2 inserts the checkbox as the third child of the gallery layout rather than at
			// the end.
			llGallery.AddView(chkSelection,2);
			chkSelection.CheckedChange += delegate(object sender, CheckBox.CheckedChangeEventArgs args)
			{				
				// When the flag is set, the grid click handler changed the checkbox and has
				// already updated the items and the count, so only the flag reset below runs.
				if (!m_bSkipCheck){					
					if (args.IsChecked){
						for (int i=0; i<m_oUserList.Count; i++){
							if(!m_oUserList[i].Selected){
								m_oUserList[i].Selected = true;
							}
						}
						// The count is set straight to the total, because every item is now
						// selected whatever its state was before.
						m_iSelectedItems = m_oUserList.Count;
						Toast toast = Toast.MakeText(Android.App.Application.Context, m_oUserList.Count.ToString() + " items selected", ToastLength.Long);
						toast.SetGravity(GravityFlags.Center | GravityFlags.Top, 0, 250);
						toast.Show();
						chkSelection.Text = "All Items Selected";
						
					}else{						
						chkSelection.Text = "Select All Items";
						for (int i=0; i<m_oUserList.Count; i++){
							if(m_oUserList[i].Selected){
								m_oUserList[i].Selected = false;
							}
						}
						m_iSelectedItems = 0;
					}					
					m_oAdapter.NotifyDataSetChanged();
				}
				// Cleared whether or not the event was skipped, so each set of the flag suppresses
				// exactly one event.
				m_bSkipCheck = false;
			};

            string[] proj = new string[] { MediaStore.Images.ImageColumns.Data, MediaStore.Images.ImageColumns.Id };
            string orderBy = MediaStore.Images.Media.InterfaceConsts.DateModified;
            // Reads only the file path and media id columns, sorted by modification date
            // descending, so the newest images come first.
            ICursor cursor = this.ContentResolver.Query(MediaStore.Images.Media.ExternalContentUri, proj, null, null, orderBy + " DESC");
            int columnIndexThumb = cursor.GetColumnIndex(MediaStore.Images.ImageColumns.Id);
            int imagecount = cursor.Count;
            // The arrays are sized by the full row count, including rows the extension filter
            // drops. They are indexed by cursor position, so dropped rows leave null slots.
            m_iImgCount = cursor.Count;
            m_oImageList = new Bitmap[imagecount];
            m_oImagePaths = new string[imagecount];

            int columIndex;
            m_oUserList = new List<BaseGalleryItem>();
            for (int i = 0; i < imagecount; i++)
            {
                cursor.MoveToPosition(i);
                int thumbId = cursor.GetInt(columnIndexThumb);
                columIndex = cursor.GetColumnIndex(MediaStore.Images.Media.InterfaceConsts.Data);
                string imagePath = cursor.GetString(columIndex);
                // A path ending in "IMG_1.jpg" yields ".jpg", then ".JPG", then "JPG", which must
                // appear exactly in the allowed list.
                if (m_oValidFileExtensions.Contains(System.IO.Path.GetExtension(imagePath).ToUpper().Replace(".", "")))
                {
                    // Thumbnails are fetched up front only for the first 100 cursor rows. Later
                    // items start with a null thumbnail, so they are not marked loaded, and the
                    // adapter fetches them the first time they are shown.
                    if (i < 100)
                    {
                        m_oImageList[i] = MediaStore.Images.Thumbnails.GetThumbnail(this.ContentResolver, thumbId, ThumbnailKind.MicroKind, null);
                    }
                    m_oImagePaths[i] = cursor.GetString(columIndex);
                    BaseGalleryItem gi = new BaseGalleryItem(m_oImagePaths[i], thumbId, m_oImageList[i]);
                    m_oUserList.Add(gi);
                }
            }
            cursor.Close();
            m_oAdapter = new GalleryAdapter(this, m_oUserList);
            grdPhotos = FindViewById<GridView>(Resource.Id.Gallery_Photos);
            // Three columns, 15-pixel padding and 15-pixel vertical spacing.
            grdPhotos.SetNumColumns(3);
            grdPhotos.SetGravity(GravityFlags.Center);
            grdPhotos.SetPadding(15, 15, 15, 15);
            grdPhotos.SetVerticalSpacing(15);
            grdPhotos.Adapter = m_oAdapter;

            grdPhotos.ItemClick += delegate (object sender, AdapterView.ItemClickEventArgs args)
            {
                // Toggles the tapped item and moves the count by one. With 5 items and 4 selected,
                // selecting the fifth makes the count 5 and the branch below ticks select-all.
                m_oUserList[args.Position].Selected = !m_oUserList[args.Position].Selected;
                m_iSelectedItems = m_oUserList[args.Position].Selected ? m_iSelectedItems + 1 : m_iSelectedItems - 1;


                // The checkbox is changed with the skip flag set, so its handler does not also
                // re-select every item.
                if (m_iSelectedItems == m_oUserList.Count)
                {
                    chkSelection.Text = "All Items Selected";
                    m_bSkipCheck = true;
                    chkSelection.Checked = true;

                }
                else if (chkSelection.Checked)
                {
                    chkSelection.Text = "Select All Items";
                    m_bSkipCheck = true;
                    chkSelection.Checked = false;
                }
                m_oAdapter.NotifyDataSetChanged();
            };

            btnMakeSelection.Click += delegate (object e, EventArgs o)
            {
                string sImgList = "";
                m_oImgUploadList = new List<string>();
                int iCount = 0;

                //Assemble list of selected images
                for (int i = 0; i < m_oUserList.Count; i++)
                {
                    if (m_oUserList[i].Selected)
                    {
                        sImgList = sImgList + m_oUserList[i].ImagePath + "|";
                        m_oImgUploadList.Add(m_oUserList[i].ImagePath);
                        iCount++;
                    }
                }

                // With nothing selected, a toast is shown and no dialog opens.
                if (iCount == 0)
                {
                    Toast toast = Toast.MakeText(Android.App.Application.Context, "Please select at least one image to upload", ToastLength.Long);
                    toast.SetGravity(GravityFlags.Center, 0, 0);
                    toast.Show();
                    return;
                }
                Log.Debug(Constants.LOG_TAG, "Gallery.OnCreate.btnMakeSelection.Click - {0} images selected for upload", iCount);

                //Render confirm dialog box
                Dialog oConfirm = new Dialog(this);
                oConfirm.SetContentView(Resource.Layout.confirmupload);
                oConfirm.SetTitle("Confirm Upload");
                llAdditionalFields = (LinearLayout)oConfirm.FindViewById(Resource.Id.llAdditionalFields);
                TextView lblSelected = (TextView)oConfirm.FindViewById(Resource.Id.lblSelected);
                TextView lblCaseID = (TextView)oConfirm.FindViewById(Resource.Id.lblCaseID);
                Button btnConfirmOK = (Button)oConfirm.FindViewById(Resource.Id.btnConfirmOK);
                Button btnConfirmCancel = (Button)oConfirm.FindViewById(Resource.Id.btnConfirmCancel);

                if (iCount == 1)
                {
                    lblSelected.Text = "Selected image will upload to";
                }
                else
                {
                    lblSelected.Text = iCount.ToString() + " images will upload to";
                }
                // Same result as the header label: "Case Number: " becomes "Case #: " before the
                // case id is appended.
                lblCaseID.Text = (m_sCaseID_LABEL + ": ").Replace("Number:", "#:") + m_sCaseID;

                // Runs only after the dialog is shown, which happens after the field controls
                // below have been added, so the field list and the controls are both complete by
                // then.
                btnConfirmOK.Click += delegate (object t, EventArgs ea)
                {
                    m_oAdditionalFieldNames = new List<string>();
                    m_oAdditionalFieldValues = new List<string>();
                    int iReqFieldCount = 0;
                    int iFieldIndex = 0;
                    string sRequiredFields = "";
                    int iFieldValidationErrorCount = 0;
                    string sFieldValidationErrorMsg = "";

                    //Gather additional fields (if they exist) and confirm required fields are filled
                    for (int i = 0; i < llAdditionalFields.ChildCount; i++)
                    {
                        string sInputValue = "";
                        string sControlType = llAdditionalFields.GetChildAt(i).GetType().Name;
                        if (sControlType == "EditText")
                        {
                            sInputValue = ((EditText)llAdditionalFields.GetChildAt(i)).Text;
                            // Empty text skips the length checks, and only the Required flag
                            // decides whether it is an error. Text that fails a length check is
                            // not added to the returned values.
                            if (sInputValue.Length > 0)
                            {
                                // With MinLength 3, entering "ab" adds "Label (min length: 3)" to
                                // the error message.
                                if (sInputValue.Length < m_oAdditionalFields[iFieldIndex].MinLength)
                                {
                                    sFieldValidationErrorMsg += (iFieldValidationErrorCount == 0 ? m_oAdditionalFields[iFieldIndex].Label : ", " + m_oAdditionalFields[iFieldIndex].Label);
                                    sFieldValidationErrorMsg += " (min length: " + m_oAdditionalFields[iFieldIndex].MinLength.ToString() + ")";
                                    iFieldValidationErrorCount++;
                                }
                                else if ((sInputValue.Length > m_oAdditionalFields[iFieldIndex].MaxLength) && (m_oAdditionalFields[iFieldIndex].MaxLength > 0))
                                {
                                    sFieldValidationErrorMsg += (iFieldValidationErrorCount == 0 ? m_oAdditionalFields[iFieldIndex].Label : ", " + m_oAdditionalFields[iFieldIndex].Label);
                                    sFieldValidationErrorMsg += " (max length: " + m_oAdditionalFields[iFieldIndex].MaxLength.ToString() + ")";
                                    iFieldValidationErrorCount++;
                                }
                                else
                                {
                                    m_oAdditionalFieldNames.Add(m_oAdditionalFields[iFieldIndex].ColumnName);
                                    m_oAdditionalFieldValues.Add(sInputValue);
                                }
                            }
                            else if (m_oAdditionalFields[iFieldIndex].Required)
                            {
                                sRequiredFields += (iReqFieldCount == 0 ? m_oAdditionalFields[iFieldIndex].Label : ", " + m_oAdditionalFields[iFieldIndex].Label);
                                iReqFieldCount++;
                            }
                            iFieldIndex++;
                        }
                        else if (sControlType == "Spinner")
                        {
                            Spinner oSpinner = (Spinner)llAdditionalFields.GetChildAt(i);
                            // The selected list item is used as the value. A single-item list,
                            // whose spinner is disabled, still returns its only item; an empty
                            // list gives no value.
                            sInputValue = oSpinner.GetItemAtPosition(oSpinner.SelectedItemPosition)?.ToString() ?? "";
                            if (sInputValue.Length > 0)
                            {
                                m_oAdditionalFieldNames.Add(m_oAdditionalFields[iFieldIndex].ColumnName);
                                m_oAdditionalFieldValues.Add(sInputValue);
                            }
                            else if (m_oAdditionalFields[iFieldIndex].Required)
                            {
                                sRequiredFields += (iReqFieldCount == 0 ? m_oAdditionalFields[iFieldIndex].Label : ", " + m_oAdditionalFields[iFieldIndex].Label);
                                iReqFieldCount++;
                            }
                            iFieldIndex++;
                        }
                    }

                    // Text-field labels had " <required>" appended when their controls were built,
                    // so it is stripped here before the labels appear in messages.
                    sRequiredFields = sRequiredFields.Replace(" <required>", "");
                    sFieldValidationErrorMsg = sFieldValidationErrorMsg.Replace(" <required>", "");

                    // Missing required fields are reported first. Length errors are shown only
                    // once every required field has a value.
                    if (iReqFieldCount > 0)
                    {
                        Toast toast = Toast.MakeText(this, "Enter required fields before uploading", ToastLength.Long);
                        toast.SetGravity(GravityFlags.Center, 0, 0);
                        toast.Show();
                        Log.Warn(Constants.LOG_TAG, "Gallery.bntOK.Click - Attempt to upload images without required field(s): " + sRequiredFields);
                        return;
                    }
                    else if (iFieldValidationErrorCount > 0)
                    {
                        Toast toast = Toast.MakeText(this, sFieldValidationErrorMsg, ToastLength.Long);
                        toast.SetGravity(GravityFlags.Center, 0, 0);
                        toast.Show();
                        Log.Warn(Constants.LOG_TAG, "Gallery.bntOK.Click - Attempt to upload images with field validation errors: " + sFieldValidationErrorMsg);
                        return;
                    }

                    oConfirm.Dismiss();

                    // Names and values line up index by index, and only fields with an accepted
                    // value are included.
                    Intent intent = new Intent();
                    intent.PutStringArrayListExtra(Constants.INTENT_RESULT_AdditionalFieldName, m_oAdditionalFieldNames);
                    intent.PutStringArrayListExtra(Constants.INTENT_RESULT_AdditionalFieldValue, m_oAdditionalFieldValues);
                    intent.PutStringArrayListExtra(Constants.INTENT_RESULT_ImageList, m_oImgUploadList);
                    // Returns the result to the activity that started this screen and closes it.
                    SetResult(Result.Ok, intent);
                    Finish();
                };

                btnConfirmCancel.Click += delegate (object n, EventArgs ed)
                {
                    oConfirm.Dismiss();
                };

                //Query SQLite for fields and properties being processed and store them in the respective objects
                SQLiteConnection cnx = new SQLiteConnection(m_sDBPath, true);
                // Reads every configuration field row in the order the table returns it. SortOrder
                // is copied onto the field and reused as the control id.
                SQLite.TableQuery<SQLConfigurationFields> query = cnx.Table<SQLConfigurationFields>();
                m_oAdditionalFields = new List<AdditionalField>();

                foreach (var row in query)
                {
                    AdditionalField oField = new AdditionalField();
                    oField.SortIndex = row.SortOrder;
                    oField.ColumnName = row.ColumnName;
                    oField.Label = row.Label;
                    oField.DataType = row.DataType;
                    oField.MinLength = row.MinLength;
                    oField.MaxLength = row.MaxLength;
                    oField.Required = row.Required;
                    // Attributes and list items are fetched per field with a parameterized query
                    // keyed on ConfigFieldID.
                    string sSql = "SELECT * FROM SQLConfigurationFieldAttributes WHERE ConfigFieldID = ?";
                    foreach (var Attribute in cnx.Query<SQLConfigurationFieldAttributes>(sSql, row.ConfigFieldID))
                    {
                        oField.AddFieldAttribute(new FieldAttribute() { AttributeName = Attribute.AttributeName, AttributeValue = Attribute.AttributeValue });
                    }
                    sSql = "SELECT * FROM SQLConfigurationFieldListItems WHERE ConfigFieldID = ?";
                    foreach (var Item in cnx.Query<SQLConfigurationFieldListItems>(sSql, row.ConfigFieldID))
                    {
                        oField.AddListItem(Item.ListItem);
                    }

                    m_oAdditionalFields.Add(oField);
                }
                cnx.Close();

                // A gray divider, 5 pixels high, is added only when there are fields to show.
                if (m_oAdditionalFields.Count > 0)
                {
                    View oSpacer = new View(this);
                    oSpacer.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, 5);
                    oSpacer.SetBackgroundColor(Android.Graphics.Color.Gray);
                    oSpacer.SetPadding(0, 5, 0, 0);
                    llAdditionalFields.AddView(oSpacer);
                }

                foreach (AdditionalField oField in m_oAdditionalFields)
                {
                    // "alphanumeric" and "numeric" build identical text boxes. The assignment also
                    // changes the field's Label in m_oAdditionalFields, which is why the OK
                    // handler strips " <required>" back out.
                    if (oField.DataType.ToLower() == "alphanumeric")
                    {
                        EditText txtEditText = new EditText(this);
                        txtEditText.Id = oField.SortIndex;
                        txtEditText.Hint = oField.Label = oField.Label + (oField.Required ? " <required>" : "");
                        txtEditText.SetPadding(15, 10, 0, 0);
                        txtEditText.SetTextSize(Android.Util.ComplexUnitType.Sp, 20);
                        llAdditionalFields.AddView(txtEditText);
                    }
                    if (oField.DataType.ToLower() == "numeric")
                    {
                        EditText txtEditText = new EditText(this);
                        txtEditText.Id = oField.SortIndex;
                        txtEditText.Hint = oField.Label = oField.Label + (oField.Required ? " <required>" : "");
                        txtEditText.SetPadding(15, 10, 0, 0);
                        txtEditText.SetTextSize(Android.Util.ComplexUnitType.Sp, 20);
                        llAdditionalFields.AddView(txtEditText);
                    }
                    // A list field adds two children, a label and then a spinner. The OK handler
                    // skips the label by its type.
                    if (oField.DataType.ToLower() == "list")
                    {
                        TextView txtListLabel = new TextView(this);
                        txtListLabel.Text = oField.Label + ":";
                        txtListLabel.SetPadding(0, 10, 0, 0);

                        Spinner oSpinner = new Spinner(this);
                        oSpinner.Id = oField.SortIndex;
                        oSpinner.SetPadding(20, 0, 0, 0);

                        // The spinner shows ListValues in the order the items were read.
                        var adapter = new ArrayAdapter<string>(this, Resource.Layout.select_dialog_item_material, oField.ListValues);
                        oSpinner.Adapter = adapter;
                        if (oField.ListValues.Count == 1)
                        {
                            //disable the single option since it's being displayed as the primary value.
                            oSpinner.Enabled = false;
                        }
                        llAdditionalFields.AddView(txtListLabel);
                        llAdditionalFields.AddView(oSpinner);
                    }
                }
                oConfirm.Show();
            };
		}
    }
	
	/// <summary>
	/// Draws the shared BaseGalleryItem list as grid cells, each with a thumbnail and a checkbox
	/// that shows the item's Selected flag.
	/// </summary>
	class GalleryAdapter : BaseAdapter<BaseGalleryItem>
	{
		protected Activity _context = null;
        protected List<BaseGalleryItem> m_oGalleryList = new List<BaseGalleryItem>();

        public GalleryAdapter(Activity context, List<BaseGalleryItem> GalleryList)
		{
			this._context = context;
            this.m_oGalleryList = GalleryList;
		}
		
		public override BaseGalleryItem this[int position]
		{
			get { return m_oGalleryList[position]; }
		}
		
		public override long GetItemId(int position)
		{
			// The position doubles as the item id.
			return position;
		}
		
		public override int Count
		{
			get { return m_oGalleryList.Count; }	
		}
		
		public override View GetView(int position, View convertView, ViewGroup parent )
		{
		
			var item = this.m_oGalleryList[position];
			// Reuses a recycled cell when the grid offers one and inflates a new one only
			// otherwise.
			var view = convertView ?? this._context.LayoutInflater.Inflate(Resource.Layout.galleryitem, null);
			
			var ivPhoto = view.FindViewById<ImageView>(Resource.Id.Gallery_GridItem_Thumb);
			var ckItem = view.FindViewById<CheckBox>(Resource.Id.Gallery_GridItem_CK);
			
			//load the thumbnail if it has not been loaded yet.
			if (!this.m_oGalleryList[position].ImageLoaded){
                this.m_oGalleryList[position].ImageThumbnail = MediaStore.Images.Thumbnails.GetThumbnail(this._context.ContentResolver, this.m_oGalleryList[position].MediaOrigId, ThumbnailKind.MicroKind, null);
                // Marked as loaded even if no thumbnail came back, so a later redraw does not
                // fetch it again.
                this.m_oGalleryList[position].ImageLoaded = true;
			}
			
			ivPhoto.SetImageBitmap(this.m_oGalleryList[position].ImageThumbnail);
			
				
			// The cell's checkbox carries its position as a Java string tag.
			ckItem.Tag = new Java.Lang.String(position.ToString());
				
			if (this.m_oGalleryList[position].Selected){
				ckItem.Checked = true;
			}else{
				ckItem.Checked = false;
			}
			
			ckItem.CheckedChange += delegate(object sender, CheckBox.CheckedChangeEventArgs args)
			{				
			};
			
			return view;
		}
		/// <summary>
		/// Returns false for null and DateTime, and true for the listed numeric types and Boolean.
		/// Any other value is tried with Double.Parse, which uses the current culture: "12.5" gives
		/// true, and "abc" throws and gives false.
		/// </summary>
		public static bool IsNumeric(object Expression)
		{
			if(Expression == null || Expression is DateTime)
				return false;
 
			if(Expression is Int16 || Expression is Int32 || Expression is Int64 || Expression is Decimal || Expression is Single || Expression is Double || Expression is Boolean)
				return true;
 
			try
			{
				if(Expression is string)
					Double.Parse(Expression as string);
				else
					Double.Parse(Expression.ToString());
				return true;
			} catch {} // just dismiss errors but return false
			return false;
		}
		
	}
	
	/// <summary>
	/// One device image in the grid: its file path, its media id for fetching thumbnails, the
	/// loaded thumbnail and whether the user selected it.
	/// </summary>
	public class BaseGalleryItem
	{
	   private string _imgpath;
	   private Bitmap _thumbnail;
	   private bool _selected;
	   private bool _imgloaded;
       private long _origid;
	   
	   public BaseGalleryItem(string imgpath, long origid, Bitmap thumbnail){
	      _imgpath = imgpath;
	      _thumbnail = thumbnail;
          _origid = origid;
		  
		  // ImageLoaded starts true only when a non-null thumbnail with a positive ByteCount is
		  // passed in. Otherwise the adapter loads the thumbnail on first display.
		  if (thumbnail != null){
			if (thumbnail.ByteCount > 0){
				_imgloaded = true;
			} 
		  }
	   }

        public string ImagePath {
		   get {
		     return _imgpath;
		   }
		   set {
		    _imgpath = value;
		   }
	   }
	   
	   public Bitmap ImageThumbnail {
		   get {
		     return _thumbnail;
		   }
		   set {
		    _thumbnail = value;
		   }
	   }
	   
	   public bool Selected {
		   get {
		     return _selected;
		   }
		   set {
		    _selected = value;
		   }
	   }
	   
	   public bool ImageLoaded {
		   get {
		     return _imgloaded;
		   }
		   set {
		    _imgloaded = value;
		   }
	   }
	   
	   public long MediaOrigId {
		   get {
		     return _origid;
		   }
		   set {
		    _origid = value;
		   }
	   }
	}
	
}
