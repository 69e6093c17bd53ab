-- Tables of the RT's database (run at every start by DatabaseManager; only what the recorders write and read).
CREATE TABLE IF NOT EXISTS pj_data (
    guid text PRIMARY KEY,
    carrier_data_guid text,
    cj_data_guid text,
    pj_id text,
    source_module text,
    destination_module text,
    total_wafer_count integer,
    completed_wafer_count integer,
    aborted_wafer_count integer,
    process_begin_time timestamp,
    process_end_time timestamp
);

CREATE TABLE IF NOT EXISTS wafer_data (
    guid text PRIMARY KEY,
    create_time timestamp,
    pj_data_guid text,
    lot_id text,
    sequence_name text,
    notch_angle integer
);

CREATE TABLE IF NOT EXISTS leak_check_data (
    guid text PRIMARY KEY,
    operate_time timestamp,
    module_name text,
    leak_check_time integer,
    base_pressure double precision,
    start_pressure double precision,
    stop_pressure double precision,
    leak_rate double precision,
    result text,
    mode text,
    gas_lines text
);

CREATE TABLE IF NOT EXISTS process_data (
    guid text PRIMARY KEY,
    process_begin_time timestamp,
    process_end_time timestamp,
    recipe_name text,
    process_status text,
    wafer_data_guid text,
    process_in text,
    lot_id text,
    slot_id text,
    recipe_type text,
    carrier_id text,
    lot_type text,
    origin text
);

CREATE TABLE IF NOT EXISTS recipe_step_data (
    guid text PRIMARY KEY,
    process_data_guid text,
    step_number integer,
    step_name text,
    step_begin_time timestamp,
    step_time integer
);

CREATE TABLE IF NOT EXISTS lot_data (
    guid text PRIMARY KEY,
    carrier_data_guid text,
    start_time timestamp,
    end_time timestamp,
    recipe text,
    lot_id text,
    source text,
    destination text,
    wafer_count integer,
    completed_count integer,
    aborted_count integer
);

CREATE TABLE IF NOT EXISTS lot_wafer_data (
    guid text PRIMARY KEY,
    create_time timestamp,
    lot_data_guid text,
    wafer_data_guid text,
    source_carrier_id text
);

CREATE TABLE IF NOT EXISTS offset_data (
    guid text PRIMARY KEY,
    source_module text,
    source_slot integer,
    destination_module text,
    destination_slot integer,
    origin_module text,
    origin_slot integer,
    robot_action text,
    hand text,
    offset_x double precision,
    offset_y double precision,
    offset_d double precision,
    start_time timestamp,
    end_time timestamp
);

CREATE TABLE IF NOT EXISTS data_collection (
    time timestamp NOT NULL,
    data jsonb
);
