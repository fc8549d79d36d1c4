-- The tables that DatabaseService reads and updates.
CREATE TABLE companies (
    id text PRIMARY KEY,
    folder_guid text NOT NULL
);

CREATE TABLE render_queue (
    id text PRIMARY KEY,
    company_id text NOT NULL REFERENCES companies (id),
    media_item_id text,
    original_file_name text NOT NULL,
    original_file_url text NOT NULL,
    original_file_size bigint NOT NULL DEFAULT 0,
    status text NOT NULL DEFAULT 'pending',
    priority integer NOT NULL DEFAULT 0,
    rendered_file_url text,
    rendered_file_size integer,
    render_duration_ms integer,
    video_duration_ms integer,
    slide_count integer,
    error_message text,
    retry_count integer NOT NULL DEFAULT 0,
    processing_started_at timestamptz,
    completed_at timestamptz,
    created_at timestamptz NOT NULL DEFAULT NOW(),
    updated_at timestamptz NOT NULL DEFAULT NOW()
);
